namespace CommTools
{
    public enum PartitionType
    {
        Normal,
        ESP,
        MSR,
        Recovery,
        iRST,
    }

    /// <summary>
    /// The names are written into diskpart's "format fs=".
    /// </summary>
    public enum FileSystemType
    {
        NTFS,
        FAT32,
    }

    /// <summary>
    /// None (the default) assigns no letter; NotSpecify lets diskpart choose one. The letter names
    /// are written into diskpart's "assign letter=".
    /// </summary>
    public enum DriveLetter
    {
        None = 0,
        NotSpecify,
        A, B, C, D, E, F, G, H, I, J, K, L, M,
        N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }
}
