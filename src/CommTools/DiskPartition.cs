/*
 * Models a planned disk layout and builds diskpart scripts. Partition holds one partition's type,
 * size, file system, label and drive letter, and accepts either enum values or loosely written
 * strings; its Check enforces per-type and size rules. DiskPartitions is a list of partitions with
 * an MBR or GPT flag, and its Check applies disk-level rules before running each Partition.Check.
 * DiskpartScript is a separate builder: each method appends one diskpart command in call order, so
 * callers must select a disk, partition or volume before the commands that act on it. Run writes
 * the commands to a temp file and runs diskpart on it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CommTools
{
    public class Partition
    {
        /// <summary>
        /// Builds a partition that will not be formatted. letter may be a DriveLetter, or a string
        /// whose first non-blank character is parsed case-insensitively as a DriveLetter name, so "
        /// e:\ " is read as "e". An unparsable string gives DriveLetter.None, and any other object
        /// type leaves Letter at the enum's default value.
        /// </summary>
        public Partition(PartitionType type, UInt32 size, object letter)
        {
            this.IsFormat = false;
            this.Type = type;
            this.Size = size;
            if (letter is CommTools.DriveLetter)
            {
                this.Letter = (DriveLetter)letter;
            }
            else if (letter is string)
            {
                try
                {
                    DriveLetter driveLetter;
                    // Substring(0, 1) throws on an empty or blank string, and the catch turns that
                    // case into None as well.
                    if (Enum.TryParse<DriveLetter>(((string)letter).Trim().Substring(0, 1), true, out driveLetter))
                    {
                        this.Letter = driveLetter;
                    }
                    else
                    {
                        this.Letter = DriveLetter.None;
                    }
                }
                catch
                {
                    this.Letter = DriveLetter.None;
                }
            }
        }

        /// <summary>
        /// Builds a partition that will be formatted. fileSystemFormat is handled like letter: a
        /// FileSystemType is used as is, and a string is trimmed and parsed case-insensitively,
        /// falling back to NTFS when parsing fails.
        /// </summary>
        public Partition(PartitionType type, UInt32 size, object fileSystemFormat, string label, bool isQuick, object letter)
        {
            this.IsFormat = true;
            this.Type = type;
            this.Size = size;
            this.Label = label;
            this.IsQuick = isQuick;
            if (fileSystemFormat is FileSystemType)
            {
                this.FileSystemFormat = (FileSystemType)fileSystemFormat;
            }
            else if (fileSystemFormat is string)
            {
                try
                {
                    FileSystemType fs;
                    if (Enum.TryParse<FileSystemType>(((string)fileSystemFormat).Trim(), true, out fs))
                    {
                        this.FileSystemFormat = fs;
                    }
                    else
                    {
                        this.FileSystemFormat = FileSystemType.NTFS;
                    }

                }
                catch
                {
                    this.FileSystemFormat = FileSystemType.NTFS;
                }
            }
            if (letter is CommTools.DriveLetter)
            {
                this.Letter = (DriveLetter)letter;
            }
            else if (letter is string)
            {
                try
                {
                    DriveLetter driveLetter;
                    if (Enum.TryParse<DriveLetter>(((string)letter).Trim().Substring(0, 1), true, out driveLetter))
                    {
                        this.Letter = driveLetter;
                    }
                    else
                    {
                        this.Letter = DriveLetter.None;
                    }
                }
                catch
                {
                    this.Letter = DriveLetter.None;
                }
            }
        }
        public PartitionType Type { get; set; }
        public FileSystemType FileSystemFormat { get; set; }
        public DriveLetter Letter { get; set; }

        /// <summary>
        /// IsFormat records which constructor built the partition: it is true only for the one that
        /// takes format settings, and only that constructor overwrites IsQuick's initial true.
        /// </summary>
        public Boolean IsFormat = false;
        public UInt32 Size { get; set; }
        public string Label { get; set; }
        public Boolean IsQuick = true;

        /// <summary>
        /// Logs and returns false at the first rule that fails. Size is in megabytes, which matches
        /// the messages: 32 * 1024 = 32768 is 32GB and 2 * 1024 * 1024 = 2097152 is 2TB, so a FAT32
        /// partition of 40000 fails while one of 32768 passes. The size rules apply to every type;
        /// after them, ESP must be FAT32, and MSR and iRST must have DriveLetter.None.
        /// </summary>
        public bool Check()
        {
            // Check FileSystemType and partition size
            if (this.FileSystemFormat == FileSystemType.FAT32 && Size > 32 * 1024)
            {
                LanrizoLogger.Log(LogLevel.Error, "The partition size of FAT32 can't exceed 32GB. Size = " + Size);
                return false;
            }
            if (this.FileSystemFormat == FileSystemType.NTFS && Size > 2 * 1024 * 1024)
            {
                LanrizoLogger.Log(LogLevel.Error, "The partition size of NTFS can't exceed 2TB. Size = " + Size);
                return false;
            }

            // Check partition type
            if (this.Type == PartitionType.Normal)
            {
                return true;
            }
            else if (this.Type == PartitionType.ESP)
            {
                if (this.FileSystemFormat != FileSystemType.FAT32)
                {
                    LanrizoLogger.Log(LogLevel.Error, "The FileSystemType of ESP partition must be FAT32.");
                    return false;
                }
                return true;
            }
            else if (this.Type == PartitionType.MSR)
            {
                if (this.Letter != DriveLetter.None)
                {
                    LanrizoLogger.Log(LogLevel.Error, "The Drive Letter of MSR partition must be None. It can't be assign.");
                    return false;
                }
                return true;
            }
            else if (this.Type == PartitionType.Recovery)
            {
                return true;
            }
            else if (this.Type == PartitionType.iRST)
            {
                if (this.Letter != DriveLetter.None)
                {
                    LanrizoLogger.Log(LogLevel.Error, "The Drive Letter of iRST partition must be None. It can't be assign.");
                    return false;
                }
                return true;
            }
            else
            {
                // A PartitionType value outside the five handled above fails the check.
                LanrizoLogger.Log(LogLevel.Error, "Is a new partition type?");
                return false;
            }
        }
    }

    public class DiskPartitions : List<Partition>
    {
        public Boolean IsGpt = false;
        public DiskPartitions(Boolean isGpt)
        {
            this.IsGpt = isGpt;
        }

        /// <summary>
        /// On MBR disks, the sizes of all partitions are first summed against the 2097152 limit,
        /// and only Normal, Recovery and iRST are allowed. GPT disks have no total limit and also
        /// allow ESP and MSR. Each Partition.Check runs only after the disk-level loops, and an
        /// empty list passes.
        /// </summary>
        public Boolean Check()
        {
            if (this.IsGpt == false)
            {
                // The sum uses the same megabyte units as Partition.Size: partitions of 1048576
                // and 1048577 total 2097153, which fails.
                UInt32 totalSize = 0;
                foreach (Partition partition in this)
                {
                    totalSize += partition.Size;
                }

                if (totalSize > 2 * 1024 * 1024)
                {
                    LanrizoLogger.Log(LogLevel.Error, "Size of all partitions must be less than 2TB.");
                    return false;
                }

                foreach (Partition partition in this)
                {
                    if (partition.Type != PartitionType.Normal && partition.Type != PartitionType.Recovery && partition.Type != PartitionType.iRST)
                    {
                        LanrizoLogger.Log(LogLevel.Error, "The MBR disk don't support " + partition.Type + ".");
                        return false;
                    }
                }
                foreach (Partition partition in this)
                {
                    if (partition.Check() == false)
                    {
                        return false;
                    }
                }

                return true;
            }
            else
            {
                foreach (Partition partition in this)
                {
                    if (partition.Type != PartitionType.Normal && partition.Type != PartitionType.Recovery && partition.Type != PartitionType.iRST
                        && partition.Type != PartitionType.ESP && partition.Type != PartitionType.MSR)
                    {
                        LanrizoLogger.Log(LogLevel.Error, "The GPT disk don't support " + partition.Type + ".");
                        return false;
                    }
                }
                foreach (Partition partition in this)
                {
                    if (partition.Check() == false)
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }

    public class DiskpartScript
    {
        /// <summary>
        /// Holds the commands in the order the builder methods were called, and Run writes them one
        /// per line. The list is only ever added to, so calling Run twice writes the earlier
        /// commands again.
        /// </summary>
        private List<string> _scriptList = new List<string>();

        public DiskpartScript()
        {
            _scriptList = new List<string>();
        }

        public void Rem(string comment)
        {
            _scriptList.Add("rem " + comment);
        }

        /// <summary>
        /// None adds nothing, and NotSpecify adds a bare "assign" that leaves the choice of letter
        /// to diskpart. Any other value appends its enum name after "assign letter=".
        /// </summary>
        public void AssignLetter(DriveLetter letter)
        {
            if (letter == DriveLetter.None)
            {
                return;
            }
            else if (letter == DriveLetter.NotSpecify)
            {
                _scriptList.Add("assign");
            }
            else
            {
                _scriptList.Add("assign letter=" + letter);
            }
        }

        /// <summary>
        /// The char is written exactly as given, with no check against DriveLetter.
        /// </summary>
        public void AssignLetter(char letter)
        {
            _scriptList.Add("assign letter=" + letter);
        }

        public void Clean()
        {
            _scriptList.Add("clean");
        }

        public void ConvertGpt()
        {
            _scriptList.Add("convert gpt");
        }

        public void ConvertMbr()
        {
            _scriptList.Add("convert mbr");
        }

        public void AttributesVolumeSetHidden(bool hidden)
        {
            if (hidden)
            {
                _scriptList.Add("attributes volume set hidden");
            }
            else
            {
                _scriptList.Add("attributes volume clear hidden");
            }
        }

        /// <summary>
        /// Normal, Recovery and iRST all become primary partitions, ESP becomes efi and MSR becomes
        /// msr; any other type gives a bare "create partition". A size of 0 leaves out size=
        /// entirely rather than asking for zero, while an ESP of 500 gives "create partition efi
        /// size=500".
        /// </summary>
        public void CreatePartition(PartitionType type, UInt32 size)
        {
            string createCommand = "create partition";
            if (type == PartitionType.Normal || type == PartitionType.Recovery || type == PartitionType.iRST)
            {
                createCommand += " primary";
            }
            else if (type == PartitionType.ESP)
            {
                createCommand += " efi";
            }
            else if (type == PartitionType.MSR)
            {
                createCommand += " msr";
            }

            if (size != 0)
            {
                createCommand += " size=" + size;
            }

            _scriptList.Add(createCommand);
        }

        /// <summary>
        /// isExtended wins when both flags are true, and with neither flag the command names no
        /// partition kind. Size follows the same rule for 0 as the other overload.
        /// </summary>
        public void CreatePartition(bool isExtended, bool isLogical, UInt32 size)
        {
            string createCommand = "create partition";
            if (isExtended)
            {
                createCommand += " extended";
            }
            else if (isLogical)
            {
                createCommand += " logical";
            }

            if (size != 0)
            {
                createCommand += " size=" + size;
            }

            _scriptList.Add(createCommand);
        }

        /// <summary>
        /// The label is skipped only when it equals string.Empty, and is otherwise put in double
        /// quotes. fs is written by its enum name, for example "format fs=NTFS label="Data" quick".
        /// </summary>
        public void Format(FileSystemType fs, string label, bool quick)
        {
            string cmd = string.Empty;

            cmd += "format fs=" + fs;

            if (label != string.Empty)
            {
                cmd += " label=\"" + label + "\"";
            }

            if (quick)
            {
                cmd += " quick";
            }

            _scriptList.Add(cmd);
        }

        public void SetId(string id)
        {
            _scriptList.Add("set id=" + id);
        }

        public void GptAttributes(string attributes)
        {
            _scriptList.Add("gpt attributes=" + attributes);
        }

        public void RemoveAll()
        {
            _scriptList.Add("remove all");
        }

        public void ListDisk()
        {
            _scriptList.Add("list disk");
        }

        public void ListPartition()
        {
            _scriptList.Add("list partition");
        }

        public void ListVolume()
        {
            _scriptList.Add("list volume");
        }

        public void SelectDisk(UInt32 disk)
        {
            _scriptList.Add("select disk=" + disk);
        }

        public void SelectPartition(UInt32 partition)
        {
            _scriptList.Add("select partition=" + partition);
        }

        public void SelectPartition(string partition)
        {
            _scriptList.Add("select partition=" + partition);
        }

        public void SelectVolume(UInt32 vol)
        {
            _scriptList.Add("select volume=" + vol);
        }

        public void SelectVolume(string vol)
        {
            _scriptList.Add("select volume=" + vol);
        }

        /// <summary>
        /// When set, override and then noerr are appended, giving at most "delete disk override
        /// noerr"; the partition and volume forms below follow the same pattern.
        /// </summary>
        public void DeleteDisk(bool overriding, bool noerr)
        {
            string deleteCommand = "delete disk";
            if (overriding)
            {
                deleteCommand += " override";
            }
            if (noerr)
            {
                deleteCommand += " noerr";
            }
            _scriptList.Add(deleteCommand);
        }

        public void DeletePartition(bool overriding, bool noerr)
        {
            string deleteCommand = "delete partition";
            if (overriding)
            {
                deleteCommand += " override";
            }
            if (noerr)
            {
                deleteCommand += " noerr";
            }
            _scriptList.Add(deleteCommand);
        }

        public void DeleteVolume(bool overriding, bool noerr)
        {
            string deleteCommand = "delete volume";
            if (overriding)
            {
                deleteCommand += " override";
            }
            if (noerr)
            {
                deleteCommand += " noerr";
            }
            _scriptList.Add(deleteCommand);
        }

        public void DetailDisk()
        {
            _scriptList.Add("detail  disk");
        }

        public void DetailPartition()
        {
            _scriptList.Add("detail  partition");
        }

        public void DetailVolume()
        {
            _scriptList.Add("detail  volume");
        }

        public void Exit()
        {
            _scriptList.Add("exit");
        }

        /// <summary>
        /// Writes every queued command to a temp file named fileName, an underscore, a random name
        /// and ".log", runs diskpart with /s on that file, and returns true only for exit code 0.
        /// If building the temp path throws, fileName itself is used as the script path. Any
        /// exception while writing or launching is logged and gives false, and a failed delete of
        /// the script is ignored.
        /// </summary>
        public bool Run(string fileName, bool deleteAfterRun)
        {
            LanrizoLogger.Log(LogLevel.Trace, "Run DiskPart (fileName=" + fileName + ")");
            string scriptFile;
            try
            {
                scriptFile = Path.Combine(Path.GetTempPath(), fileName + "_" + Path.GetRandomFileName() + ".log");
                LanrizoLogger.Log(LogLevel.Info, "FilePath=" + scriptFile);
            }
            catch
            {
                scriptFile = fileName;
            }

            try
            {
                using (StreamWriter sw = new StreamWriter(scriptFile))
                {
                    foreach (string command in _scriptList)
                    {
                        sw.WriteLine(command);
                    }

                    sw.Close();
                }

                // The script path is quoted so that a temp folder with spaces still reaches
                // diskpart as one argument.
                int retCode = CommUtils.RunProcess("Diskpart", "/s \"" + scriptFile + "\"");
                LanrizoLogger.Log(LogLevel.Info, "Diskpart RetCode=" + retCode);

                if (deleteAfterRun)
                {
                    try
                    {
                        File.Delete(scriptFile);
                    }
                    catch
                    {
                    }
                }
                return retCode == 0;
            }
            catch
            {
                LanrizoLogger.Log(LogLevel.Error, "Failed to run dism with script '" + scriptFile + "'.");
                return false;
            }
        }
    }

}
