using IniParser;
using IniParser.Model;
using System;
using System.IO;

namespace welsaLix.Tools.Ini
{
    /// <summary>The program's settings file welsaLix.ini (next to the program); empty when there is none.</summary>
    public class WelsaLixIni
    {
        public WelsaLixIni()
        {
            FilePath = Path.Combine(AppContext.BaseDirectory, "welsaLix.ini");
            Data = File.Exists(FilePath) ? new FileIniDataParser().ReadFile(FilePath) : new IniData();
        }

        public string FilePath { get; private set; }

        public IniData Data { get; private set; }
    }
}
