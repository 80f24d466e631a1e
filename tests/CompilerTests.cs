/*
 * Tests a Compiler that turns C# source strings into assembly bytes, with references given as
 * types, assemblies or metadata references, and an optional callback that receives log entries.
 * Each test compiles, checks the result for null, and often loads the bytes and invokes a method
 * through Run. The tests also compare the collected log entries against exact expected sequences.
 */
using System.Reflection;
using Microsoft.CodeAnalysis;
using Xunit;

namespace Think.Compiler.Tests;

/// <summary>
/// Compiled source reaches this class by its full name, so the calling assembly must be referenced;
/// Start of 21 doubled gives the 42 asserted below.
/// </summary>
public class Counter
{
    public int Start = 21;
}

public class CompilerTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so this list holds only that test's entries.
    /// </summary>
    private readonly List<(LogLevel Level, string Message)> _log = new();

    private void Log(LogLevel level, string message) => _log.Add((level, message));

    private static object? Run(byte[] bytes, string typeName, string method)
    {
        var type = Assembly.Load(bytes).GetType(typeName)!;
        // The type needs a public parameterless constructor and the method no parameters; a
        // missing type or method throws.
        return type.GetMethod(method)!.Invoke(Activator.CreateInstance(type), null);
    }

    [Fact]
    public void TypeReferencesCompileSourcesThatUseEachOtherAndTheCallersType()
    {
        var bytes = new Compiler().Compile(new[]
        {
            "public class Calc { public int Run() => Helper.Twice(new Think.Compiler.Tests.Counter().Start); }",
            "public static class Helper { public static int Twice(int x) => x * 2; }"
        }, new[] { typeof(Counter), typeof(CompilerTests) }, Log);

        // Calc calls Helper from the other source string, so both strings must compile together:
        // Twice(21) returns 42.
        Assert.Equal(42, Run(bytes, "Calc", "Run"));
        Assert.Equal(new[]
        {
            (LogLevel.Verbose, "Starting compilation."),
            (LogLevel.Verbose, "Compilation done without any error.")
        }, _log);
    }

    [Fact]
    public void AssemblyReferencesCompileCodeThatUsesTheirTypes()
    {
        var bytes = new Compiler().Compile(
            new[] { "public class Xml { public string Root() => System.Xml.Linq.XElement.Parse(\"<root/>\").Name.LocalName; }" },
            new[] { typeof(System.Xml.Linq.XElement).Assembly }, Log);

        Assert.Equal("root", Run(bytes, "Xml", "Root"));
    }

    [Fact]
    public void MetadataReferencesResolveAnEarlierCompileAndAreNeededForIt()
    {
        var compiler = new Compiler();
        // No log callback is given here; the bytes become the reference for the next compile.
        var first = compiler.Compile(new[] { "public static class First { public const int Value = 7; }" },
            Array.Empty<MetadataReference>());
        var second = new[] { "public class Second { public int Get() => First.Value; }" };

        Assert.NotNull(compiler.Compile(second, new[] { MetadataReference.CreateFromImage(first) }, Log));
        // Without that reference the name First is unknown, giving error CS0103.
        Assert.Null(compiler.Compile(second, Array.Empty<MetadataReference>(), Log));
        Assert.Contains(_log, entry => entry.Level == LogLevel.Error && entry.Message.StartsWith("CS0103: "));
    }

    [Fact]
    public void FailedCompileReturnsNullAndLogsOnlyItsErrors()
    {
        var source = new[] { "public class Broken { public int Get() { int unused; int x = \"text\"; return x; } }" };

        Assert.Null(new Compiler().Compile(source, Array.Empty<Type>(), Log));
        // The unused local only produces a warning, and the count of three shows warnings are not
        // logged.
        Assert.Equal(3, _log.Count);
        Assert.Equal((LogLevel.Verbose, "Starting compilation."), _log[0]);
        Assert.Equal((LogLevel.Error, "Compilation done with error."), _log[1]);
        Assert.Equal(LogLevel.Error, _log[2].Level);
        Assert.StartsWith("CS0029: ", _log[2].Message);
        Assert.Null(new Compiler().Compile(source, Array.Empty<Type>()));
    }

    [Fact]
    public void WithoutReferencesNewestLanguageDynamicAndConsoleWork()
    {
        var bytes = new Compiler().Compile(new[]
        {
            """
            public class Modern
            {
                public int Size { get => field; set => field = value * 2; }
                public string Run()
                {
                    dynamic text = "abc";
                    Size = text.Length;
                    System.Console.Write(Size);
                    return $"{Size}";
                }
            }
            """
        }, Array.Empty<MetadataReference>(), Log);

        // "abc" has length 3 and the setter doubles it to 6.
        Assert.Equal("6", Run(bytes, "Modern", "Run"));
        // An empty source list still yields an assembly.
        Assert.NotNull(new Compiler().Compile(Array.Empty<string>(), Array.Empty<MetadataReference>()));
    }
}
