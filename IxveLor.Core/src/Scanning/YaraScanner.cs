/*
 * Compiles every .yar/.yara file in a folder into one libyara rule set when constructed, then
 * matches single files against it and returns the first matching rule's name. The constructor
 * initialises libyara, feeds each file's text to one compiler, takes the compiled rules and then
 * destroys the compiler. ScanFile passes a GCHandle to a StrongBox through libyara's user-data
 * pointer, so the static callback can write the rule name back. Dispose releases the rules before
 * finalising libyara, and does each step only if it is needed.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IxveLor.Core.Scanning;

/// <summary>
/// Motore locale: regole YARA (libyara) compilate dai file .yar/.yara della cartella regole.
/// Senza cartella o senza regole non trova nulla. Le regole compilate si possono usare da
/// più scansioni in parallelo.
/// </summary>
public sealed class YaraScanner : IDisposable
{
    private const string Lib = "yara";
    private const int CallbackMsgRuleMatching = 1;
    private const int CallbackContinue = 0;
    private const int CallbackAbort = 1;
    private const int ScanFlags = 1 | 8; // SCAN_FLAGS_FAST_MODE | SCAN_FLAGS_REPORT_RULES_MATCHING
    /// <summary>
    /// Timeout in seconds passed to each yr_rules_scan_file call.
    /// </summary>
    private const int ScanTimeoutSeconds = 60;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ScanCallback(IntPtr context, int message, IntPtr messageData, IntPtr userData);

    [DllImport(Lib)] private static extern int yr_initialize();
    [DllImport(Lib)] private static extern int yr_finalize();
    [DllImport(Lib)] private static extern int yr_compiler_create(out IntPtr compiler);
    [DllImport(Lib)] private static extern void yr_compiler_destroy(IntPtr compiler);
    [DllImport(Lib)] private static extern int yr_compiler_add_string(IntPtr compiler,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string rules, IntPtr ns);
    [DllImport(Lib)] private static extern int yr_compiler_get_rules(IntPtr compiler, out IntPtr rules);
    [DllImport(Lib)] private static extern int yr_rules_scan_file(IntPtr rules,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string filename, int flags, ScanCallback callback, IntPtr userData, int timeout);
    [DllImport(Lib)] private static extern int yr_rules_destroy(IntPtr rules);

    // Tenuto in un campo statico: il delegato non deve essere raccolto mentre libyara lo usa.
    private static readonly ScanCallback OnMatch = (_, message, data, user) =>
    {
        // Any other callback message just lets libyara carry on; only a rule match writes a name
        // into the box.
        if (message != CallbackMsgRuleMatching) return CallbackContinue;
        // YR_RULE: flags (int32), num_atoms (int32), poi il puntatore all'identificatore.
        var name = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(data, 8));
        ((StrongBox<string?>)GCHandle.FromIntPtr(user).Target!).Value = name;
        return CallbackAbort; // basta la prima regola
    };

    private IntPtr _rules;
    private bool _initialized;

    public YaraScanner(string rulesFolder)
    {
        // Sorting by ordinal name gives the same compile order on every run, whatever order the
        // file system lists the files in.
        var files = Directory.Exists(rulesFolder)
            ? Directory.EnumerateFiles(rulesFolder)
                .Where(f => f.EndsWith(".yar", StringComparison.OrdinalIgnoreCase)
                            || f.EndsWith(".yara", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.Ordinal).ToList()
            : [];
        // With no rule files libyara is never initialised and _rules stays zero, so ScanFile
        // returns null for every path and Dispose has nothing to release.
        if (files.Count == 0) return;

        Check(yr_initialize(), "yr_initialize");
        // Recorded so that Dispose pairs this initialisation with one yr_finalize.
        _initialized = true;
        Check(yr_compiler_create(out var compiler), "yr_compiler_create");
        try
        {
            // yr_compiler_add_string returns an error count, and any positive count stops
            // construction with the file's name. The finally block still destroys the compiler.
            foreach (var file in files)
                if (yr_compiler_add_string(compiler, File.ReadAllText(file), IntPtr.Zero) > 0)
                    throw new InvalidOperationException($"Regole YARA non valide: {Path.GetFileName(file)}");
            // The rules handle outlives the compiler and is released only in Dispose.
            Check(yr_compiler_get_rules(compiler, out _rules), "yr_compiler_get_rules");
        }
        finally
        {
            yr_compiler_destroy(compiler);
        }
    }

    private static void Check(int code, string call)
    {
        if (code != 0) throw new InvalidOperationException($"libyara: {call} ha restituito l'errore {code}");
    }

    /// <summary>Nome della prima regola che corrisponde al file, o null.</summary>
    public string? ScanFile(string path)
    {
        if (_rules == IntPtr.Zero) return null;
        // The box stays null unless OnMatch stores a rule name, so null means no rule matched.
        var box = new StrongBox<string?>();
        // A normal GCHandle keeps the box reachable and gives libyara an IntPtr that OnMatch turns
        // back into the box.
        var handle = GCHandle.Alloc(box);
        try
        {
            yr_rules_scan_file(_rules, path, ScanFlags, OnMatch, GCHandle.ToIntPtr(handle), ScanTimeoutSeconds);
            return box.Value;
        }
        finally
        {
            // Freed even if the native call throws; otherwise the box would stay rooted.
            handle.Free();
        }
    }

    public void Dispose()
    {
        // Zeroing _rules makes a second Dispose skip this step, and makes a later ScanFile return
        // null.
        if (_rules != IntPtr.Zero)
        {
            yr_rules_destroy(_rules);
            _rules = IntPtr.Zero;
        }
        // The rules are destroyed first because they belong to the library that yr_finalize shuts
        // down.
        if (_initialized) yr_finalize();
        _initialized = false;
    }
}
