// Stand-in for SearchUpdate.exe: asks the Windows Update Agent (COM Microsoft.Update.Session) for the
// software updates not yet installed and prints Count==N, the line ClassInstaller.checkUpdate reads.
using System;

static class Program
{
    static void Main()
    {
        dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session"));
        dynamic result = session.CreateUpdateSearcher().Search("IsInstalled=0 and Type='Software'");
        Console.WriteLine("Count==" + result.Updates.Count);
    }
}
