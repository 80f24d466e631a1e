/*
 * Compiles an array of C# source strings into an in-memory class library and returns its bytes.
 * The three Compile overloads feed into one another. Types are reduced to their distinct
 * assemblies, assemblies become file-based metadata references, and the last overload does the
 * emitting. GenerateCompilation parses every source and adds references from the current AppDomain
 * plus a fixed set of core assemblies. On failure, error diagnostics go to the optional log
 * callback and null is returned.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

namespace Think.Compiler;

public class Compiler
{
    public byte[] Compile([NotNull] string[] sourceCode, [NotNull] IEnumerable<Type> references,
        Action<LogLevel, string>? log = null)
    {
        // Distinct on Assembly means several types from the same assembly yield a single
        // reference.
        return Compile(sourceCode, references.Select(x => x.Assembly).Distinct(), log);
    }

    public byte[] Compile([NotNull] string[] sourceCode, [NotNull] IEnumerable<Assembly> references,
        Action<LogLevel, string>? log = null)
    {
        // CreateFromFile reads from each assembly's Location, so every assembly passed here must
        // have been loaded from a file on disk.
        return Compile(sourceCode,
            references.Select(x => MetadataReference.CreateFromFile(x.Location)).Distinct(), log);
    }

    public byte[] Compile([NotNull] string[] sourceCode, [NotNull] IEnumerable<MetadataReference> references,
        Action<LogLevel, string>? log = null)
    {
        log?.Invoke(LogLevel.Verbose, "Starting compilation.");
        using var ms = new MemoryStream();
        // Emit writes the compiled image into the memory stream and reports success plus
        // diagnostics in the result.
        var result = GenerateCompilation(sourceCode, references).Emit(ms);
        if (!result.Success)
        {
            log?.Invoke(LogLevel.Error, "Compilation done with error.");

            // Warnings promoted to errors are reported alongside plain errors, and each is logged
            // with its diagnostic id and message.
            var failures = result.Diagnostics.Where(diagnostic =>
                diagnostic.IsWarningAsError || diagnostic.Severity == DiagnosticSeverity.Error);

            foreach (var diagnostic in failures)
                log?.Invoke(GetLevel(diagnostic.Severity), $"{diagnostic.Id}: {diagnostic.GetMessage()}");

            // Callers get null rather than an exception when compilation fails and must check for
            // it.
            return null;
        }

        log?.Invoke(LogLevel.Verbose, "Compilation done without any error.");

        ms.Seek(0, SeekOrigin.Begin);
        return ms.ToArray();
    }

    /// <summary>
    /// Maps Roslyn severities onto LogLevel. Hidden and any unlisted value both fall back to
    /// Verbose.
    /// </summary>
    private LogLevel GetLevel(DiagnosticSeverity severity)
    {
        switch (severity)
        {
            case DiagnosticSeverity.Hidden: return LogLevel.Verbose;
            case DiagnosticSeverity.Info: return LogLevel.Info;
            case DiagnosticSeverity.Warning: return LogLevel.Warning;
            case DiagnosticSeverity.Error: return LogLevel.Error;
            default: return LogLevel.Verbose;
        }
    }

    private static CSharpCompilation GenerateCompilation(string[] sourceCode,
        IEnumerable<MetadataReference> references)
    {
        // Picks whichever LanguageVersion member has the largest underlying value, so the parser
        // accepts the newest syntax the referenced Roslyn knows.
        var highestLanguageVersion = Enum.GetValues(typeof(LanguageVersion)).Cast<LanguageVersion>().Max();
        var options = CSharpParseOptions.Default.WithLanguageVersion(highestLanguageVersion);
        var syntaxTrees = sourceCode
                          .Select(x => SourceText.From(x))
                          .Select(x => SyntaxFactory.ParseSyntaxTree(x, options))
                          .ToArray();

        // Copying to a list enumerates the caller's sequence once and lets the defaults below be
        // appended.
        var referenceList = references.ToList();

        // Every loaded assembly that is not dynamic and has a non-empty file location is
        // referenced, except paths containing "xunit". Dynamic assemblies have no file to read.
        foreach (var metadataReference in AppDomain.CurrentDomain.GetAssemblies()
                                                   .Where(a => !a.IsDynamic)
                                                   .Select(a => a.Location)
                                                   .Where(s => !string.IsNullOrEmpty(s)).Where(s => !s.Contains("xunit"))
                                                   .Select(s => MetadataReference.CreateFromFile(s)))
            if (!referenceList.Contains(metadataReference))
                referenceList.Add(metadataReference);

        // These explicit additions cover the core library, Console, System.Runtime, the C# runtime
        // binder used by dynamic, and this compiler's own assembly, so compiled code can use them.
        if (!referenceList.Contains(MetadataReference.CreateFromFile(typeof(object).Assembly.Location)))
            referenceList.Add(MetadataReference.CreateFromFile(typeof(object).Assembly.Location));
        if (!referenceList.Contains(MetadataReference.CreateFromFile(typeof(Console).Assembly.Location)))
            referenceList.Add(MetadataReference.CreateFromFile(typeof(Console).Assembly.Location));
        if (!referenceList.Contains(
                MetadataReference.CreateFromFile(
                    typeof(System.Runtime.AssemblyTargetedPatchBandAttribute).Assembly.Location)))
            referenceList.Add(
                MetadataReference.CreateFromFile(typeof(System.Runtime.AssemblyTargetedPatchBandAttribute)
                                                      .Assembly.Location));
        if (!referenceList.Contains(
                MetadataReference.CreateFromFile(typeof(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo).Assembly
                                                                 .Location)))
            referenceList.Add(MetadataReference.CreateFromFile(
                typeof(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo).Assembly.Location));
        if (!referenceList.Contains(MetadataReference.CreateFromFile(typeof(Compiler).Assembly.Location)))
            referenceList.Add(MetadataReference.CreateFromFile(typeof(Compiler).Assembly.Location));
        if (!referenceList.Contains(
                MetadataReference.CreateFromFile(typeof(System.Runtime.CompilerServices.DynamicAttribute).Assembly
                                                                 .Location)))
            referenceList.Add(MetadataReference.CreateFromFile(
                typeof(System.Runtime.CompilerServices.DynamicAttribute).Assembly.Location));

        // The output kind is a class library, so the sources need no entry point, and the assembly
        // is given no name.
        return CSharpCompilation.Create(null, syntaxTrees, referenceList,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
    }
}

/// <summary>
/// Levels passed to the log callback, ordered from least to most severe.
/// </summary>
public enum LogLevel
{
    Verbose,
    Info,
    Warning,
    Error
}
