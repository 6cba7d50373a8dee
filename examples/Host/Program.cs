using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        /// <summary>Host [script]: loads the plug-ins, starts the session, then runs the commands of the
        /// script, or those typed on standard input.</summary>
        public static int Main(string[] args)
        {
            PluginHost.Start();
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
                if (!Commands.Run(line)) break;
            return 0;
        }
    }
}
