using System;
using System.Globalization;
using Valtario;

namespace MegaDownloader
{
    static class Program
    {
        static int Main(string[] args)
        {
            // With no arguments the program captures on device 0.
            string command = args.Length > 0 ? args[0] : "0";
            int number;
            // A missing page means page 1; page 0 or a non-number falls through to the usage text.
            if (command == "list" && args.Length <= 2 && Number(args.Length == 2 ? args[1] : "1", 1, out number))
                return List(number);
            if (command == "clean" && args.Length == 1)
            {
                new FileMaster().DelTmpFile();
                Console.WriteLine("Temporary files deleted");
                return 0;
            }
            if (command == "register" && args.Length == 3)
                return Register(args[1], args[2]);
            if (command == "register" && args.Length == 1)
            {
                string name = Reg.GetKey("Name");
                Console.WriteLine(License.Check(name, Reg.GetKey("License")) ? "Registered to " + name : "Not registered");
                return 0;
            }
            // Only a lone non-negative number starts a capture. Exit codes are 0 for success, 1
            // for failure and 2 for usage.
            if (args.Length <= 1 && Number(command, 0, out number))
                return Capture(number);
            Console.WriteLine("Usage: MegaDownloader.exe [DEVICE] | list [PAGE] | clean | register [NAME KEY]");
            return 2;
        }

        static bool Number(string text, int min, out int number)
        {
            // NumberStyles.None accepts digits only, so "-1", "+1" and " 1" are all refused.
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number >= min;
        }

        static int Capture(int deviceIndex)
        {
            FileMaster fm = new FileMaster();
            fm.NewVideo += delegate(string name) { Console.WriteLine("Saving video " + name); };
            fm.Activate(true);
            Controller controller = new Controller();
            if (!controller.SetDeviceIndex(deviceIndex))
            {
                Console.WriteLine("No capture device " + deviceIndex);
                return 1;
            }
            Console.WriteLine("Capturing on " + controller.DeviceDesc() + ", saving videos to " + fm.GetPath());
            controller.Start();
            return 0;
        }

        static int List(int page)
        {
            FileMaster fm = new FileMaster();
            int one, two, three, four, five, next;
            fm.PageButtons(1, out one, out two, out three, out four, out five, out next);
            if (page != 1)
                fm.PageButtons(page, out one, out two, out three, out four, out five, out next);
            // A first page button of 0 is read as no such page.
            if (one == 0)
            {
                Console.WriteLine("No videos on page " + page);
                return 1;
            }
            foreach (string file in fm.GetVideoList(page))
            {
                string name = fm.GetFileNameExt(file, NamePart.File);
                // The size is looked up by bare file name, not by full path.
                Console.WriteLine(name + "  " + fm.GetFileSize(name).ToString("0.00") + " MB");
            }
            Console.Write("Pages:");
            foreach (int p in new int[] { one, two, three, four, five })
                if (p != 0)
                    Console.Write(" " + p);
            Console.WriteLine(next != 0 ? " next " + next : "");
            return 0;
        }

        static int Register(string name, string key)
        {
            if (!License.Check(name, key))
            {
                Console.WriteLine("Invalid licence key");
                return 1;
            }
            // The name and key are stored only after the key checks out.
            Reg.SetKey("Name", name);
            Reg.SetKey("License", key);
            Console.WriteLine("Registered to " + name);
            return 0;
        }
    }
}
