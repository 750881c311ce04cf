// Stand-in for GNU Wget for Windows (wget.exe): only the arguments that ClassInstaller.doWget passes,
// --timeout=N -a LOG -O "FILE" URL. Downloads URL into FILE, appends one line to LOG, exits 1 on failure.
using System;
using System.IO;
using System.Net;

static class Program
{
    static int Main(string[] args)
    {
        int timeout = 900;
        string log = null, file = null, url = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("--timeout=")) timeout = int.Parse(args[i].Substring(10));
            else if (args[i] == "-a") log = args[++i];
            else if (args[i] == "-O") file = args[++i];
            else url = args[i];
        }
        string line;
        int ret = 0;
        try
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = req.ReadWriteTimeout = timeout * 1000;
            using (var resp = req.GetResponse())
            using (var src = resp.GetResponseStream())
            using (var dst = File.Create(file))
            {
                src.CopyTo(dst);
                line = url + " -> \"" + dst.Name + "\" " + dst.Length + " bytes";
            }
        }
        catch (Exception e)
        {
            line = url + " ERROR " + e.Message;
            ret = 1;
        }
        if (log != null) File.AppendAllText(log, DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
        return ret;
    }
}
