using System.Reflection;
using Think.Compiler;

// Compiles each C# file named on the command line as one source string, then lists the types built.
var sources = args.Select(File.ReadAllText).ToArray();
var bytes = new Compiler().Compile(sources, new[] { typeof(Compiler) },
    (level, message) => Console.WriteLine($"{level}: {message}"));
if (bytes == null)
    return 1;

foreach (var type in Assembly.Load(bytes).GetTypes())
    Console.WriteLine(type.FullName);
return 0;
