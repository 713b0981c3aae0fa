using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ClipboardItda.Core.Support
{
    /// <summary>
    /// 받은 패키지를 목록의 해시·용량과 맞춰 본 뒤에만 제자리로 옮긴다(설치는 하지 않는다).
    /// 받는 동안은 <c>.part</c> 파일에 쓰고, 끝나면 그 부분 파일을 지운다.
    /// </summary>
    public static class UpdateDownload
    {
        public static async Task<bool> FetchAsync(
            UpdatePackage package, string path, HttpClient client, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(package);
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            ArgumentNullException.ThrowIfNull(client);

            string partial = path + ".part";
            try
            {
                using HttpResponseMessage response = await client.GetAsync(
                    package.Address, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                // A declared Content-Length that differs from the listed size fails before any
                // byte is written. A missing length is allowed and is checked while reading.
                if (!response.IsSuccessStatusCode
                    || response.Content.Headers.ContentLength is { } length && length != package.Size)
                {
                    return false;
                }

                long written = 0;
                using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using Stream body = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using FileStream file = new(partial, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                var chunk = new byte[81920];
                for (int read; (read = await body.ReadAsync(chunk, cancellationToken)) > 0;)
                {
                    // 목록의 용량을 넘는 건 해시를 보기 전에 버린다 — 디스크를 채우지 못하게 한다.
                    written += read;
                    if (written > package.Size)
                    {
                        return false;
                    }

                    hash.AppendData(chunk, 0, read);
                    await file.WriteAsync(chunk.AsMemory(0, read), cancellationToken);
                }

                // A short body also fails here. The hash check ignores case because
                // Convert.ToHexString returns uppercase.
                if (written != package.Size
                    || !string.Equals(Convert.ToHexString(hash.GetHashAndReset()), package.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Reached only after size and hash both match, so path is replaced only by a
                // verified file. The part file is closed first: an open exclusive file cannot be
                // moved on Windows.
                await file.DisposeAsync();
                File.Move(partial, path, overwrite: true);
                return true;
            }

            // 받는 중 끊김(응답 도중의 IOException 포함)·호출자가 하지 않은 취소·파일 잠김 = 실패.
            catch (Exception exception) when (
                exception is HttpRequestException or IOException or UnauthorizedAccessException
                || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            finally
            {
                // Runs on every exit, including after the move. By then the .part file is already
                // gone and Delete does nothing.
                try { File.Delete(partial); }
                catch (IOException) { }
            }
        }
    }
}
