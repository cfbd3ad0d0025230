/*
 * Batch-converts audio and video files with an external ffmpeg executable, using presets read from
 * a CSV file beside the program. Main gathers input paths from the command line and expands
 * folders into the media files they contain. With no arguments it scans the program's own folder
 * instead. It asks the user for one preset format, looks up the matching ffmpegConfig in the
 * shared Settings, and hands each file to ffmpegMain. ffmpegMain runs ffmpeg into the temp folder
 * and moves the result next to the input or into a converted subfolder. Settings must be built
 * after the current directory is switched to the program's folder, since it reads its files from
 * there.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace BetterProrecCSharp
{
    internal class Program
    {
        /// <summary>
        /// Shared with ffmpegMain, which takes ffmpegPath from it; Main assigns it before any file
        /// is converted.
        /// </summary>
        static Settings settings;

        static void Main(string[] args)
        {
            // Relative inputs resolve against the folder the tool was launched from.
            string launchDir = Environment.CurrentDirectory;

            // Switching to the executable's folder is what lets Settings find ffmpeg.csv and
            // config.cfg and lets the no-argument case scan the program's own folder, so it must
            // come before new Settings().
            Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);


            // Element 0 is the program's own path; the .exe checks further down keep it out of the
            // printed list and the conversions.
            string[] arguments = Environment.GetCommandLineArgs();
            settings = new Settings();
            Console.Title = "BetterProrec - Waiting";

            //Will grab all valid videos in folder if no arguments are received
            if (arguments.Length < 2) 
            {
                arguments = arguments.Concat(GetAllVideosInDir(Environment.CurrentDirectory)).ToArray();
                // A length still of 1 means only the program path is present, so no media file was
                // found.
                if (arguments.Length == 1)
                {
                    Console.WriteLine("No Videos Detected, Closing...");
                    Thread.Sleep(3000);
                    Environment.Exit(1);
                }
            }
            List<string> argumentList = new List<string>();

            // Path.Combine returns the second path unchanged when it is rooted, so absolute
            // arguments such as the program path pass through and only relative ones are joined to
            // launchDir.
            foreach (string argument in arguments.Select(x => Path.Combine(launchDir, x)))
            {
                // A folder is replaced by every matching media file beneath it; anything else,
                // including a path that does not exist, is kept as given.
                if (Directory.Exists(argument))
                {
                    argumentList.AddRange(GetAllVideosInDir(argument));
                }
                else
                {
                    argumentList.Add(argument);
                }
            }
            arguments = argumentList.ToArray();



            //Loops Until Input Matches a Valid Format
            string selectedFormat;
            while (true)
            {
                PrintAllVideos(arguments);
                Console.ForegroundColor = ConsoleColor.DarkGray;
                Console.Write("\n[ ");
                Console.ForegroundColor = ConsoleColor.Cyan;
                settings.Formats.ToList().ForEach(x => { Console.Write($"{x} "); });
                Console.ForegroundColor = ConsoleColor.DarkGray;
                Console.Write("]");
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.Write(": ");
                Console.ForegroundColor = ConsoleColor.White;
                selectedFormat = Console.ReadLine();
                // The comparison is exact and case-sensitive, so typing MP4 does not match a
                // preset named mp4.
                if (settings.Formats.Any(x => selectedFormat == x))
                {
                    break;
                }
                Console.WriteLine("Invalid Option, Try Again...");
                Thread.Sleep(1000);
                Console.Clear();
                
                
                
            }

            //SENDS OFF EACH FILE TO BE PROREC'D WITH ALL THE DIFFERENT PARAMETERS BASED ON INPUT
            for (int i = 0; i < arguments.Length; i++)
            {

                if (!arguments[i].EndsWith(".exe"))//just in case someone send an .exe
                {
                    // The lookup cannot miss here, because the loop above only accepts a name from
                    // Formats and configs is built from that same list.
                    ffmpegConfig config = settings.SearchConfigsByFormat(selectedFormat);

                    // Index 0 is the exe, so 3 files show as 1/3, 2/3, 3/3.
                    Console.Title = $"BetterProrec - {i}/{arguments.Length - 1}, {selectedFormat}, Working On: {Path.GetFileNameWithoutExtension(arguments[i])}";
                    // The output keeps the input's base name and takes the preset's extension,
                    // e.g. clip.mov with extension mp4 becomes clip.mp4.
                    ffmpegMain(arguments[i], $"{Path.GetFileNameWithoutExtension(arguments[i])}.{config.Extension}", config.Argument, settings.DeleteAfterRun);
                }
            }
            // Reached only if no conversion threw, since an exception from ffmpegMain leaves Main.
            Console.Title = "BetterProrec - Complete";
            Console.Clear();
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("Done...");
            Thread.Sleep(3000);
        }



        private static void PrintAllVideos(string[] argumentArray)
        {
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.WriteLine("Detected Videos:");
            Console.ForegroundColor = ConsoleColor.Yellow;
            for (int i = 0; i < argumentArray.Length; i++)
            {
                if (!argumentArray[i].EndsWith(".exe"))
                { 
                    Console.WriteLine(Path.GetFileName(argumentArray[i]));
                }
            }
            Console.ForegroundColor = ConsoleColor.White;
        }

        /// <summary>
        /// Searches Dir and all its subfolders; EndsWith is case-sensitive here, so clip.MP4 is not
        /// picked up.
        /// </summary>
        private static string[] GetAllVideosInDir(string Dir)
        {
            string[] fileExtentions = { ".mp3", ".mp4", ".avi", ".mov", ".wav" };//valid file extentions to search for
            List<string> outputList = new List<string>();//output array, made as a list as we need to append dynamically
            foreach (string file in Directory.GetFiles(Dir, "*", System.IO.SearchOption.AllDirectories))//this just gets all sub folders also
            {
                if (fileExtentions.Any(x => file.EndsWith(x))) { outputList.Add(file); }//only adds valid files
            }
            return outputList.ToArray();
        }








        static void ffmpegMain(string input, string output, string arguments, bool deleteOGAfter)
        {
            // Next(1,15) yields 1 to 14, so the text is never Black (0) or White (15).
            Console.ForegroundColor = (ConsoleColor)new Random().Next(1,15);//make 'random' color
            // Writing to the temp folder first keeps ffmpeg from writing over its own input when
            // input and output share a name.
            string outputFile = Path.GetTempPath() + Path.GetFileName(output);
        
            Process ffmpeg = new Process();
            ffmpeg.StartInfo.FileName = settings.ffmpegPath;
            ffmpeg.StartInfo.Arguments = $"-i \"{input}\" {arguments} -hide_banner \"{outputFile}\"";
            ffmpeg.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            // The executable is started directly from settings.ffmpegPath, and WaitForExit blocks,
            // so files are converted one at a time.
            ffmpeg.StartInfo.UseShellExecute = false;

            ffmpeg.Start();
            ffmpeg.WaitForExit();

            if (deleteOGAfter)
            {
                // The original is kept when ffmpeg failed, or when another file already holds the
                // result's name, as the result could not take its place.
                string target = $"{Directory.GetParent(input)}\\{output}";
                // Example: converting clip.mov to clip.mp4 stops here if clip.mp4 already sits
                // beside it, while clip.mp4 to clip.mp4 goes on because the existing file is the
                // input itself. Main does not catch this, so it ends the run.
                if (ffmpeg.ExitCode != 0 || (File.Exists(target) && !string.Equals(Path.GetFileName(input), output, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new Exception($"Could Not Convert {input}, Original Kept");
                }
                try//send to recycle bin
                {
                    // Recycle-bin deletion goes through the Visual Basic FileSystem helper; if it
                    // throws, the catch below removes the file permanently instead.
                    FileSystem.DeleteFile(input, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin); 
                }
                catch//deletes permanent
                {
                    File.Delete(input);
                }

                // This runs only after the original is gone, so an output with the same name and
                // extension can take its place.
                File.Move(outputFile, target);//move the output to the same dir as input
            }
            else
            {
                // Without deletion the original stays, so the result goes to a converted
                // subfolder; CreateDirectory does nothing if that folder already exists.
                string saveDir = $"{Directory.GetParent(input)}\\converted";
                Directory.CreateDirectory(saveDir);
                // This two-argument File.Move throws if converted already holds a file with that
                // name.
                File.Move(outputFile, $"{saveDir}\\{Path.GetFileName(output)}");//moves output to a folder same as input called converted
            }
            ffmpeg.Dispose();
        }
    }
    /// <summary>
    /// One preset: the name the user types, the ffmpeg options placed between input and output, and
    /// the extension given to the output file.
    /// </summary>
    internal class ffmpegConfig
    {
        public string Format { get; set; }
        public string Argument { get; set; }
        public string Extension { get; set; }
        public ffmpegConfig(string format, string argument, string extension)
        {
            Format = format; Argument = argument; Extension = extension;
        }
    }

    /// <summary>
    /// Loads presets from ffmpeg.csv and options from config.cfg when constructed, and ends the
    /// process if either file is missing or the presets do not pair up.
    /// </summary>
    internal class Settings
    {
        public string[] Formats { get; set; }
        public string[] Arguments { get; set; }
        public string[] Extensions { get; set; }
        public string RawText { get; set;}
        public string[] RawTextArr { get; set; }
        /// <summary>
        /// Stays false if config.cfg has no DeleteAfterRun line.
        /// </summary>
        public bool DeleteAfterRun { get; set; }

        /// <summary>
        /// Stays null if config.cfg has no ffmpegPath line.
        /// </summary>
        public string ffmpegPath { get; set; }
        public List<ffmpegConfig> configs = new List<ffmpegConfig>();
        public Settings()
        {
            string presetsPath = $"{Environment.CurrentDirectory}\\ffmpeg.csv";
            string configPath = $"{Environment.CurrentDirectory}\\config.cfg";

            if (File.Exists(presetsPath) && File.Exists(configPath))
            {
                RawText = File.ReadAllText(presetsPath);
                RawTextArr = File.ReadAllLines(presetsPath);
                
                // Each CSV line is cut into consecutive triples of format, argument and extension,
                // and the three getters below each collect one position. For example, mp4,-crf
                // 23,mp4 gives format mp4, argument -crf 23 and extension mp4, so an argument
                // cannot contain a comma.
                Formats = GetFormats(RawTextArr);
                Arguments = GetArguments(RawTextArr);
                Extensions = GetExtensions(RawTextArr);

                foreach (var line in File.ReadAllLines(configPath))
                {
                    // Keys are found with Contains, so any line mentioning DeleteAfterRun is taken
                    // as that setting, and this check wins over ffmpegPath.
                    if (line.Contains("DeleteAfterRun"))
                    {
                        // Only the text between the first and second '=' is used;
                        // Convert.ToBoolean accepts True or False in any case and throws on
                        // anything else.
                        DeleteAfterRun = Convert.ToBoolean(line.Split('=')[1]);
                    } 
                    else if (line.Contains("ffmpegPath"))
                    {
                        ffmpegPath = line.Split('=')[1];
                    }
                }

                // Formats, arguments and extensions must pair up one to one, or the tool exits.
                if (Formats.Length != Arguments.Length || Arguments.Length != Extensions.Length)
                {
                    // A line with four fields, such as a,b,c,d, gives formats a and d but one
                    // argument and one extension, which trips this check.
                    Console.WriteLine("Formats Length Does Not Equal Arguments Or Extensions Length");
                    PauseAndExit();
                    return;
                }


                // Index i of the three arrays forms one preset in file order, so a repeated format
                // name is only ever found at its first position.
                for(int i = 0;  i < Arguments.Length; i++)
                {
                    configs.Add(new ffmpegConfig(Formats[i], Arguments[i], Extensions[i]));
                }

            }
            else
            {
                Console.WriteLine("Config Not Found");
                PauseAndExit();
            }
        }

        private string[] GetFormats(string[] rawArr)
        {
            List<string> output = new List<string>();
            foreach (var line  in rawArr)
            {
                // A blank line splits into one empty field, which adds an empty format but no
                // argument or extension, so the lengths no longer match.
                string[] lineArr = line.Split(',');
                // Fields 0, 3, 6 and so on; a trailing partial triple still adds its format.
                for (int i = 0; i < lineArr.Length; i += 3)
                {
                    output.Add(lineArr[i]);
                }
            }
            return output.ToArray();
        }
        private string[] GetArguments(string[] rawArr)
        {
            List<string> output = new List<string>();
            foreach (var line in rawArr)
            {
                string[] lineArr = line.Split(',');
                // Fields 1, 4, 7 and so on.
                for (int i = 1; i < lineArr.Length; i+=3)
                {
                    output.Add(lineArr[i]);
                }
            }
            return output.ToArray();
        }

        private string[] GetExtensions(string[] rawArr)
        {
            List<string> output = new List<string>();
            foreach (var line in rawArr)
            {
                string[] lineArr = line.Split(',');
                // Fields 2, 5, 8 and so on; the value is stored without a dot, which Main adds
                // when building the output name.
                for (int i = 2; i < lineArr.Length; i += 3)
                {
                    output.Add(lineArr[i]);
                }
            }
            return output.ToArray();
        }


        /// <summary>
        /// The pause leaves the message readable before the process ends with code 0;
        /// Environment.Exit does not return to the caller.
        /// </summary>
        void PauseAndExit()
        {
            Thread.Sleep(3000);
            Environment.Exit(0);
        }

        /// <summary>
        /// Returns the first preset whose Format equals term exactly, or throws when none matches.
        /// </summary>
        public ffmpegConfig SearchConfigsByFormat(string term)
        {
            
            foreach (var config  in configs)
            {
                if (config.Format == term)
                {
                    return config;
                }
            }
            throw new Exception("Could Not Find Config From Search");
        }

    }
}
