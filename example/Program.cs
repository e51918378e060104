/*
 * Turns the first argument into one call on the library's classes and prints what it returns to
 * standard output. Files named as arguments are read whole, and their text is passed on rather
 * than their paths. The exit code is 0 when the call returns and 2 for an unknown or missing
 * command. Any exception gives exit code 1, with its type and message printed to standard output,
 * not standard error.
 */
using System;
using System.IO;
using System.Linq;
using Nordalix.Ladi;

namespace Example
{
    /// <summary>
    /// Does the COM host's part from the command line: the first argument names the call, the
    /// rest are its arguments, and what the call returns is printed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                COMWrapper wrapper = new COMWrapper();
                // With no arguments the switch sees an empty string and falls to the usage text.
                switch (args.Length > 0 ? args[0] : string.Empty)
                {
                    case "domains":
                        Console.WriteLine(wrapper.GetActiveDirectoryDomains());
                        break;
                    case "all-domains":
                        Console.WriteLine(ADDomain.GetAllDomains());
                        break;
                    case "find-users":
                        // A missing DOMAIN or PREFIX makes args[1] or args[2] throw
                        // IndexOutOfRangeException, which the catch below reports with exit code
                        // 1.
                        Console.WriteLine(wrapper.FindUsers(args[1], args[2]));
                        break;
                    case "find-groups":
                        Console.WriteLine(wrapper.FindGroups(args[1], args[2]));
                        break;
                    case "group-members":
                        COMADGroupMembers members = new COMADGroupMembers();
                        members.Load(File.ReadAllText(args[1]), ReadOptional(args, 2));
                        // The count is printed before any batch, and batches are then pulled until
                        // IsEndOfFile turns true.
                        Console.WriteLine(members.Count);
                        while (!members.IsEndOfFile)
                        {
                            Console.WriteLine(members.GetBatch());
                        }
                        break;
                    case "user":
                        // The positions are fixed, so an attributes file can only be given after a
                        // groups file; an absent one is passed as null.
                        Console.WriteLine(wrapper.GetActiveDirectoryUser(args[1], ReadOptional(args, 2), ReadOptional(args, 3)));
                        break;
                    case "get-user":
                        Console.WriteLine(wrapper.GetUser(args[1]));
                        break;
                    case "get-group":
                        Console.WriteLine(wrapper.GetGroup(args[1]));
                        break;
                    case "sync":
                        // Without a third argument the log directory is the empty string, not
                        // null.
                        Synchronizer synchronizer = new Synchronizer { SqlServer = args[1], SqlDatabase = args[2], LogDirectory = args.Length > 3 ? args[3] : string.Empty };
                        if (args.Length > 4)
                        {
                            // A batch size that is not a number throws FormatException and ends
                            // with exit code 1; without one the Synchronizer keeps its own
                            // default.
                            synchronizer.BatchSize = Convert.ToInt32(args[4]);
                        }
                        Console.WriteLine(synchronizer.Synchronize());
                        break;
                    case "set-domains":
                        // With no domains after the command an empty list is stored; reading the
                        // list back shows what the registry now holds, joined by spaces.
                        Global.SetDomainsInRegistry(args.Skip(1).ToList());
                        Console.WriteLine(string.Join(" ", Global.GetDomainsFromRegistry()));
                        break;
                    case "set-timeout":
                        Cache.SetTimeoutInRegistry(Convert.ToInt32(args[1]));
                        Console.WriteLine(Cache.Timeout);
                        break;
                    case "set-debug":
                        // Only the exact text "on" turns debugging on, so "On" or "yes" turns it
                        // off.
                        Logger.SetDebugInRegistry(args[1] == "on");
                        Console.WriteLine(Logger.LogLevel());
                        break;
                    default:
                        Console.Error.WriteLine("usage: Example.exe domains | all-domains | find-users DOMAIN PREFIX | find-groups DOMAIN PREFIX | group-members GROUPS.xml [ATTRIBUTES.xml] | user SID [GROUPS.xml [ATTRIBUTES.xml]] | get-user SID | get-group ACCOUNT | sync SERVER DATABASE [LOGDIR [BATCHSIZE]] | set-domains [DOMAIN...] | set-timeout SECONDS | set-debug on|off");
                        return 2;
                }
                return 0;
            }
            catch (Exception x)
            {
                Console.WriteLine(x.GetType().FullName + ": " + x.Message);
                return 1;
            }
        }

        private static string ReadOptional(string[] args, int index)
        {
            // The file's text for an argument that is present; for example, with args of length 2
            // and index 2 this gives null.
            return args.Length > index ? File.ReadAllText(args[index]) : null;
        }
    }
}
