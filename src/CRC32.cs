namespace OFMmonitor
{
    /// <summary>
    /// Created by checkChanges, which compares files by MD5 and calls nothing on it.
    /// </summary>
    class CRC32
    {
    }
}
