/*
 * Writes and verifies a manifest of MD5 hashes for every file under a directory tree. Create
 * hashes each file found recursively and writes numbered three-line records to "<directory>.MD5"
 * or to a given path. Check reads the default "<directory>.MD5" back, hashes each listed file
 * again and writes any mismatches, in the same record format, to "<manifest>.log". The two methods
 * share only the record layout, so a change to the lines Create writes must be matched in Check's
 * parser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace CommTools
{
    public class DirectoryMD5
    {
        /// <summary>
        /// One parsed manifest record: the full path, rebuilt from the directory and the stored
        /// relative name, plus the stored hash text.
        /// </summary>
        class FilepathAndMd5
        {
            public string Filepath = String.Empty;
            public string MD5 = String.Empty;
        }

        public static void Create(string directoryPath, string md5Path = null)
        {
            // A trailing backslash is dropped so that the manifest sits beside the folder and
            // Substring(directoryPath.Length + 1) cuts exactly the separator. For example,
            // "C:\data\" becomes "C:\data", which gives manifest "C:\data.MD5" and stores
            // "C:\data\sub\a.txt" as "sub\a.txt". An empty string throws here.
            if (directoryPath[directoryPath.Length - 1] == '\\')
            {
                directoryPath = directoryPath.Remove(directoryPath.Length - 1);
            }

            if (string.IsNullOrWhiteSpace(md5Path))
            {
                md5Path = directoryPath + ".MD5";
            }

            string[] allFiles = Directory.GetFiles(directoryPath, "*", System.IO.SearchOption.AllDirectories);

            using (System.IO.StreamWriter file = new System.IO.StreamWriter(md5Path))
            {
                for (int i = 0; i < allFiles.Length; i++)
                {
                    // Each record is "[n]" numbered from 1, then Filename="relative path", then
                    // MD5=hash. Check keys on the bracket line and reads exactly the two lines
                    // after it.
                    file.WriteLine("[" + (i + 1) + "]");
                    file.WriteLine("Filename=\"" + allFiles[i].Substring(directoryPath.Length + 1) + "\"");
                    file.WriteLine("MD5=" + CommUtils.ComputeMD5Hash(allFiles[i]));
                }
            }

            LanrizoLogger.Log(LogLevel.Info, "MD5.Create(directoryPath=" + directoryPath + ") MD5 to " + md5Path);
        }

        public static bool Check(string directoryPath)
        {
            if (directoryPath[directoryPath.Length - 1] == '\\')
            {
                directoryPath = directoryPath.Remove(directoryPath.Length - 1);
            }

            string md5Path = directoryPath + ".MD5";
            if (!File.Exists(md5Path) || !Path.GetExtension(md5Path).ToUpper().Contains("MD5"))
            {
                LanrizoLogger.Log(LogLevel.Error, md5Path + " doesn't exist.");
                Console.WriteLine(md5Path + " doesn't exist.");
                return false;
            }

            List<FilepathAndMd5> filepathAndMd5List = new List<FilepathAndMd5>();
            StreamReader reader = new StreamReader(md5Path);
            string line = string.Empty;

            while ((line = reader.ReadLine()) != null)
            {
                // A record starts with a line that begins with '[' and ends with ']'. The two
                // lines after it are taken as name and hash without checking their keys, and all
                // other lines are skipped.
                if (line.IndexOf('[') == 0 && line.IndexOf(']') == line.Length - 1)
                {
                    FilepathAndMd5 tmpFilepathAndMd5 = new FilepathAndMd5();
                    line = reader.ReadLine();
                    // Keeps the text after the first '=' and then strips its first and last
                    // characters, which are the quotes around the name.
                    line = line.Substring(line.IndexOf('=') + 1);
                    tmpFilepathAndMd5.Filepath = Path.Combine(directoryPath, line.Substring(1, line.Length - 2));

                    line = reader.ReadLine();
                    tmpFilepathAndMd5.MD5 = line.Substring(line.IndexOf('=') + 1);

                    filepathAndMd5List.Add(tmpFilepathAndMd5);
                }
            }
            reader.Close();

            string errorMessage = string.Empty;
            int errorCount = 1;
            foreach (FilepathAndMd5 filepathAndMd5 in filepathAndMd5List)
            {
                // Records with an empty hash are not checked, and files on disk that are absent
                // from the manifest are never looked at.
                if (!string.IsNullOrEmpty(filepathAndMd5.MD5))
                {
                    // Case-insensitive compare, so manifests with upper- or lower-case hex both
                    // match; a missing file gives null and is reported.
                    if (CommUtils.ComputeMD5Hash(filepathAndMd5.Filepath)?.ToUpper() != filepathAndMd5.MD5.ToUpper())
                    {
                        errorMessage += "[" + errorCount++ + "]\r\n";
                        errorMessage += "Filename=\"" + filepathAndMd5.Filepath.Substring(directoryPath.Length + 1) + "\"\r\n";
                        errorMessage += "MD5=" + filepathAndMd5.MD5 + "\r\n";
                    }
                }
            }

            // Any log from an earlier run is removed first. After a pass no log file remains, and
            // after a failure the log holds only this run's mismatches.
            string errorMD5LogPath = md5Path + ".log";

            if (File.Exists(errorMD5LogPath))
            {
                File.Delete(errorMD5LogPath);
            }
            if (!string.IsNullOrEmpty(errorMessage))
            {
                LanrizoLogger.Log(LogLevel.Error, "MD5.Check(directoryPath=" + directoryPath + ") by " + md5Path + ") is fail.");
                Console.WriteLine("MD5.Check(directoryPath=" + directoryPath + ") by " + md5Path + ") is fail.");
                File.WriteAllText(errorMD5LogPath, errorMessage);
                return false;
            }
            else
            {
                LanrizoLogger.Log(LogLevel.Info, "MD5.Check(directoryPath=" + directoryPath + ") by " + md5Path + ") is pass.");
                Console.WriteLine("MD5.Check(directoryPath=" + directoryPath + ") by " + md5Path + ") is pass.");
                return true;
            }
        }
    }
}
