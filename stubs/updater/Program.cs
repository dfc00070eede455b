// Stand-in for the updater programs that the helper (002) starts (YYUpdate.exe at startup,
// RalbeDex.exe from the login window's update button): there is no update server here, so it
// reports that no update was found and exits 0.
using System;

class Program
{
    static int Main()
    {
        Console.WriteLine("未发现新版本");
        return 0;
    }
}
