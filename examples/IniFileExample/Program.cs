using System;

using EncryptIt;
using Swiss;

namespace IniFileExample {
  /// <summary>
  /// Writes a few typed values, a struct and an encrypted value to an ini file (its path the first
  /// argument, else IniFileExample.ini in the per-user folder), reads them back and prints them,
  /// then prints which of IniFile's methods are marked tested.
  /// </summary>
  static class Program {
    static void Main(string[] args) {
      SaltAndKeys keys = new SaltAndKeys("a pass phrase", "the example's salt");
      using (IniFile ini = new IniFile(args.Length > 0 ? args[0] : "IniFileExample.ini")) {
        ini.WriteString("Example", "Name", "IniFile", "a string with a comment");
        ini.Write("Example", "Count", 42);
        ini.WriteBool("Example", "Enabled", true);
        ini.WriteDouble("Example", "Ratio", 0.75);
        ini.WriteDate("Example", "Day", new DateTime(2009, 7, 20));
        byte written = ini.WriteStruct("Example", "Bytes", new byte[] { 1, 2, 254 });
        ini.WriteEncryptedString("Secrets", "Password", "secret", keys);
        ini.UpdateFile();
        Console.WriteLine("{0}:\n{1}", ini.FileName, ini.Text);

        byte[] bytes = new byte[3];
        byte read = ini.ReadStruct("Example", "Bytes", ref bytes);
        Console.WriteLine("Name = {0} ;{1}", ini.ReadString("Example", "Name", ""), ini.ReadComment("Example", "Name"));
        Console.WriteLine("Count = {0}", ini.Read("Example", "Count", 0));
        Console.WriteLine("Enabled = {0}", ini.ReadBool("Example", "Enabled", false));
        Console.WriteLine("Ratio = {0}", ini.ReadDouble("Example", "Ratio", 0));
        Console.WriteLine("Day = {0:d}", ini.ReadDate("Example", "Day", DateTime.MinValue));
        Console.WriteLine("Bytes = {0}, checksum {1:X2} (written {2:X2})", string.Join(" ", bytes), read, written);
        Console.WriteLine("Password = {0}", ini.ReadEncryptedString("Secrets", "Password", "", keys));
        Console.WriteLine();
        ini.TestStatus(true);
      }
    }
  }
}
