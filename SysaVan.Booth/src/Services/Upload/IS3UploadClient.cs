namespace SysaVan.Booth.Services.Upload;

/// <summary>PUTs a file to a presigned storage URL (S3UploadClient).</summary>
public interface IS3UploadClient
{
    Task<S3UploadResult> PutAsync(Uri presignedUrl, string filePath, string contentType, long expectedSize, CancellationToken cancellationToken);
}
