namespace SwDownload
{
    /// <summary>
    /// How a Firehose download is checked. Only Always_SHA256_Verify_With_Build_Validation_Digest
    /// makes FHLoader read the digests back and compare them.
    /// </summary>
    public enum FireHoseValidationMode
    {
        No_Validation,
        Always_SHA256_Verify_With_Disk_Image,
        Always_SHA256_Verify_With_Build_Validation_Digest,
    }
}
