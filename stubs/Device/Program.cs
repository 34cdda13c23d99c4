// The launcher that plays the phone (stand-in for an Android device): it starts the app's
// MainLauncher activity on the Android stand-in, reads one command a line from stdin and prints
// the screen after each, and the toasts, dialogs and log lines as they come.
using System;
using System.Threading;
using Android.App;

namespace Device
{
    public static class Program
    {
        private static readonly object console = new object();
        private static int printed;

        /// <summary>
        /// Arguments: the phone's data folder, then optionally the app's resource folder.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Device DATA_FOLDER [RESOURCE_FOLDER]");
                Console.Error.WriteLine("commands: tap ID, type ID TEXT, item N, longitem N, check N, back, dialog BUTTONTEXT, wait, screen, quit");
                return 2;
            }
            Run(() => Phone.Start(args[0], args.Length > 1 ? args[1] : null));
            // Messages from background work are printed while the launcher waits for a command.
            using (new Timer(_ => PrintMessages(), null, 200, 200))
            {
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    string[] w = line.Trim().Split(new[] { ' ' }, 2);
                    string arg = w.Length > 1 ? w[1] : "";
                    if (w[0] != "")
                    {
                        Run(() => Command(w[0], arg));
                    }
                }
            }
            return 0;
        }

        private static void Command(string cmd, string arg)
        {
            switch (cmd)
            {
                case "tap": Phone.Tap(arg); break;
                case "type":
                    string[] a = arg.Split(new[] { ' ' }, 2);
                    Phone.Type(a[0], a.Length > 1 ? a[1] : "");
                    break;
                case "item": Phone.Item(int.Parse(arg)); break;
                case "longitem": Phone.LongItem(int.Parse(arg)); break;
                case "check": Phone.Check(int.Parse(arg)); break;
                case "back": Phone.Back(); break;
                case "dialog": Phone.Dialog(arg); break;
                case "wait": Phone.Wait(); break;
                case "screen": break;
                default: throw new ArgumentException("unknown command " + cmd);
            }
        }

        /// <summary>
        /// Runs one command; an error is printed and the launcher goes on. Then the messages and
        /// the screen are printed.
        /// </summary>
        private static void Run(Action command)
        {
            try
            {
                command();
            }
            catch (Exception e)
            {
                lock (console)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            PrintMessages();
            lock (console)
            {
                Console.Write(Phone.Screen());
            }
        }

        private static void PrintMessages()
        {
            lock (console)
            {
                lock (Phone.Messages)
                {
                    for (; printed < Phone.Messages.Count; printed++)
                    {
                        Console.WriteLine(Phone.Messages[printed]);
                    }
                }
            }
        }
    }
}
