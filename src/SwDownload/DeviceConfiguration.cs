namespace SwDownload
{
    /// <summary>
    /// Read from the download configuration file by GetFilesFor_QPHONEMS_UploadSB2MultiImage.
    /// </summary>
    public class DeviceConfiguration
    {
    }
}
