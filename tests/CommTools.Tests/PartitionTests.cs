/*
 * Pins the rules of Partition.Check and DiskPartitions.Check as the assertions show them. FAT32
 * passes up to 32 * 1024 and NTFS up to 2 * 1024 * 1024 in the size unit used. File systems and
 * drive letters are accepted as enum values or strings. MSR and iRST pass only with no letter. A
 * disk check fails when any of its partitions fails, and the MBR and GPT cases differ in which
 * types and totals pass.
 */
using Xunit;

namespace CommTools.Tests
{
    public class PartitionTests
    {
        [Fact]
        public void Partition_CheckAppliesSizeAndTypeRules()
        {
            // The limit itself passes, and the string " d:" is trimmed and matched without case to
            // DriveLetter.D, as the last assertion shows.
            Assert.True(new Partition(PartitionType.Normal, 32 * 1024, FileSystemType.FAT32, "DATA", true, " d:").Check());
            // One unit over the FAT32 limit fails, here with the file system given as a lower-case
            // string.
            Assert.False(new Partition(PartitionType.Normal, 32 * 1024 + 1, "fat32", "DATA", true, DriveLetter.D).Check());
            // One unit over the NTFS limit of 2 * 1024 * 1024 fails.
            Assert.False(new Partition(PartitionType.Normal, 2 * 1024 * 1024 + 1, FileSystemType.NTFS, "DATA", true, DriveLetter.D).Check());
            Assert.True(new Partition(PartitionType.ESP, 100, FileSystemType.FAT32, "SYSTEM", true, DriveLetter.None).Check());
            // A file system string with no matching name fails even for a size that passes.
            Assert.False(new Partition(PartitionType.ESP, 100, "unknown fs", "SYSTEM", true, DriveLetter.None).Check());
            Assert.True(new Partition(PartitionType.MSR, 16, DriveLetter.None).Check());
            // MSR passes with None but fails with the letter "S"; iRST passes with a null letter
            // and fails with R.
            Assert.False(new Partition(PartitionType.MSR, 16, "S").Check());
            Assert.True(new Partition(PartitionType.iRST, 8192, null).Check());
            Assert.False(new Partition(PartitionType.iRST, 8192, DriveLetter.R).Check());
            Assert.Equal(DriveLetter.D, new Partition(PartitionType.Normal, 1, " d:").Letter);
        }

        [Fact]
        public void DiskPartitions_MbrAllowsOnlyPrimaryTypesWithin2TB()
        {
            // false is the MBR case, as the test name shows.
            var disk = new DiskPartitions(false)
            {
                new Partition(PartitionType.Normal, 1024 * 1024, FileSystemType.NTFS, "OS", true, DriveLetter.C),
                new Partition(PartitionType.Recovery, 1024, FileSystemType.NTFS, "RE", true, DriveLetter.None),
            };
            Assert.True(disk.Check());

            disk.Add(new Partition(PartitionType.Normal, 1024 * 1024, FileSystemType.NTFS, "DATA", true, DriveLetter.D));
            // The third partition brings the total to 2 * 1024 * 1024 + 1024, which is 1024 over
            // the 2 * 1024 * 1024 that the test name calls 2TB, and the check fails.
            Assert.False(disk.Check());

            // An ESP fails on an MBR disk even though the same partition passes its own check.
            Assert.False(new DiskPartitions(false) { new Partition(PartitionType.ESP, 100, FileSystemType.FAT32, "SYSTEM", true, DriveLetter.None) }.Check());
        }

        [Fact]
        public void DiskPartitions_GptAllowsEspAndMsrAndChecksEachPartition()
        {
            // true is the GPT case; the two Normal partitions together make 3 * 1024 * 1024 and
            // the disk still passes.
            var disk = new DiskPartitions(true)
            {
                new Partition(PartitionType.ESP, 100, FileSystemType.FAT32, "SYSTEM", true, DriveLetter.None),
                new Partition(PartitionType.MSR, 16, DriveLetter.None),
                new Partition(PartitionType.Normal, 3 * 1024 * 1024 / 2, FileSystemType.NTFS, "OS", true, DriveLetter.C),
                new Partition(PartitionType.Normal, 3 * 1024 * 1024 / 2, FileSystemType.NTFS, "DATA", true, DriveLetter.D),
            };
            Assert.True(disk.Check());

            disk.Add(new Partition(PartitionType.MSR, 16, DriveLetter.M));
            // The added MSR has a letter, so it fails its own check, and that fails the whole
            // disk.
            Assert.False(disk.Check());
        }
    }
}
