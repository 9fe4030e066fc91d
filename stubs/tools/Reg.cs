// Stand-in for Windows' reg.exe, which can't be had here. It does only
// reg add HKCU\<key> /t REG_SZ /v <name> /d <data> /f, through Microsoft.Win32.Registry (Mono keeps
// HKCU in files under $HOME/.mono/registry); anything else exits with 1.
using System;
using Microsoft.Win32;

static class Reg
{
    static int Main(string[] args)
    {
        if (args.Length != 9 || args[0].ToLowerInvariant() != "add" || !args[1].StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase)
            || args[2] != "/t" || args[3] != "REG_SZ" || args[4] != "/v" || args[6] != "/d" || args[8] != "/f")
        {
            Console.Error.WriteLine("reg: only add HKCU\\<key> /t REG_SZ /v <name> /d <data> /f is served here");
            return 1;
        }
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(args[1].Substring(5)))
        {
            key.SetValue(args[5], args[7], RegistryValueKind.String);
        }
        Console.WriteLine("The operation completed successfully.");
        return 0;
    }
}
