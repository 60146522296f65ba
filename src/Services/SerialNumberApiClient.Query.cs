/*
 * Builds one multipart POST of license files for the serial-number endpoint and turns the reply
 * into a SerialNumberResult. Three checks run before any file is read: a configured URL, a
 * signed-in token from ObvitecSession, and the MaxFiles limit. Each readable file within
 * MaxFileBytes becomes a files part. byFileName records which SysLicenseFile each uploaded name
 * came from, so Parse can match the answer back. Unsuccessful replies go to TranslateError
 * instead.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services;

public static partial class SerialNumberApiClient
{
    /// <summary>
    /// Envia os arquivos de licença à API (multipart, uma parte <c>files</c> por arquivo) com o
    /// token do usuário logado e devolve o número de série de cada um. Arquivos grandes demais ou
    /// ilegíveis ficam de fora (e vão para o log). Cancelamento e timeout não são tratados aqui.
    /// </summary>
    public static async Task<SerialNumberResult> QueryAsync(IReadOnlyList<SysLicenseFile> files, CancellationToken ct = default)
    {
        if (BaseUrl is not { } url) return SerialNumberResult.Fail("Serial.Error.NotConfigured");

        var token = ObvitecSession.CurrentUser?.AccessToken;
        if (string.IsNullOrWhiteSpace(token)) return SerialNumberResult.Fail("Serial.Error.NotSignedIn");

        if (files.Count > MaxFiles)
        {
            AppLogger.Info($"Licenças: {files.Count} arquivos encontrados, o máximo por consulta é {MaxFiles}.");
            return SerialNumberResult.Fail("Serial.Error.TooManyFiles", $"{files.Count} arquivos (máximo {MaxFiles})");
        }

        using var content = new MultipartFormDataContent();
        // Case-insensitive, like Windows file names. TryAdd keeps the first file when two share a
        // name, though both parts are still sent.
        var byFileName = new Dictionary<string, SysLicenseFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            byte[] bytes;
            try
            {
                bytes = await File.ReadAllBytesAsync(file.Path, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLogger.Info($"Licenças: {file.Path} não pôde ser lido ({ex.Message}) — fora da consulta.");
                continue;
            }
            if (bytes.Length > MaxFileBytes)
            {
                AppLogger.Info($"Licenças: {file.Path} tem {bytes.Length} bytes (máximo {MaxFileBytes}) — fora da consulta.");
                continue;
            }
            var part = new ByteArrayContent(bytes);
            part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(part, "files", file.FileName);
            byFileName.TryAdd(file.FileName, file);
        }
        // Every file was skipped, so no request is sent.
        if (byFileName.Count == 0) return SerialNumberResult.Fail("Serial.Error.NoReadableFiles");

        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        HttpResponseMessage response;
        string body;
        try
        {
            // Only HttpRequestException is turned into the network error here.
            response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            AppLogger.Error($"Licenças: falha de rede na consulta — {ex.Message}");
            return SerialNumberResult.Fail("Serial.Error.Network", ex.Message);
        }

        // The response is disposed after the status check and parsing; on a network failure no
        // response exists, so there is nothing to dispose.
        using (response)
        {
            return response.IsSuccessStatusCode
                ? Parse(body, byFileName)
                : TranslateError(response.StatusCode, body);
        }
    }
}
