/*
 * Helpers that give each test its own uniquely named temp folder and write into it either the
 * standard EICAR antivirus test string or a harmless text file, returning the file's path. Test
 * parallelisation is off for the whole assembly, so tests that share clamd, the whitelist file and
 * the agent config run one at a time.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxveLor.Tests;

/// <summary>Cartelle di prova e il file di test EICAR, scritto solo al momento del test.</summary>
internal static class TestFiles
{
    private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ixvelor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string WriteEicar(string dir, string name = "eicar.com")
    {
        var path = Path.Combine(dir, name);
        // File.WriteAllText writes UTF-8 without a byte order mark, so this ASCII string lands on
        // disk as its exact bytes.
        File.WriteAllText(path, Eicar);
        return path;
    }

    public static string WriteClean(string dir, string name = "clean.txt")
    {
        var path = Path.Combine(dir, name);
        // The file name is part of the content, so clean files with different names have different
        // contents.
        File.WriteAllText(path, "documento innocuo " + name);
        return path;
    }
}
