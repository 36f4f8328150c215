using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lupa.Services;

/// <summary>
/// Answers through Lupa's own gateway. The gateway reports the remaining
/// quota; <see cref="Answer.TokensLeft" /> keeps it for the UI.
/// </summary>
public sealed class GatewayAnswerService : IAnswerService
{
    // One client for the app's whole life. The per-request CancellationToken
    // still cuts a question short.
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    string _baseUrl;
    Func<bool, Task<string>> _getToken;
    /// <summary>Longest side a screenshot is sent at — enough for a tiny math
    /// sign, small enough to keep the upload comfortable.</summary>
    const int MaxImageSide = 1280;

    /// <summary>How many earlier exchanges go along, so a follow-up question
    /// "that formula in the second line?" has something to refer to.</summary>
    const int HistoryTurns = 4;

    public GatewayAnswerService(string baseUrl, Func<bool, Task<string>> getToken)
    {
        _baseUrl = baseUrl;
        _getToken = getToken;
    }

    public async Task<Answer> AskAsync(AnswerRequest request, CancellationToken ct = default)
    {
        // One payload, serialized into every attempt.
        var body = new
        {
            mode = request.Mode.ToString().ToLowerInvariant(),
            question = request.Question,
            imageBase64 = request.Image is null ? null : Convert.ToBase64String(EncodeJpeg(request.Image)),
            imageMime = request.Image is null ? null : "image/jpeg",
            history = (request.History ?? [])
                .Where(m => m.Text.Length > 0)
                .TakeLast(HistoryTurns)
                .Select(m => new { role = m.IsUser ? "user" : "assistant", text = m.Text }),
        };

        // Token(false) lets the provider hand back a token it already holds; only a 401 or 429
        // below asks it for a fresh one.
        var token = await Token(false);

        // An HttpRequestMessage cannot be sent twice, so SendAsync builds a new message from the
        // same body for each attempt.
        var response = await SendAsync(body, token, ct);
        // The second response is never retried. A repeated 401 or 429 falls through to the
        // messages below.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.TooManyRequests)
        {
            // 401 or 429: refresh the token once and try again.
            response.Dispose();
            token = await Token(true);
            response = await SendAsync(body, token, ct);
        }
        using (response)
        {
            // The body is read before the status is checked so that error replies can still supply
            // Error. Reply is null for an empty or non-JSON body.
            var reply = await ReadReply(response, ct);
            // A 200 with a blank answer still throws, and lands on the default message.
            if (response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(reply?.Answer))
                return new Answer(reply.Answer!, reply.TokensLeft);

            // Say what the status code knows, in words the user can act on.
            throw response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => new AnswerException(
                    "Не получилось подтвердить вход",
                    "Выйди из аккаунта и войди заново. Если не поможет — напиши в поддержку @cyvodor."),
                HttpStatusCode.TooManyRequests => new AnswerException(
                    "Лимит на сегодня закончился",
                    "", isLimit: true),
                HttpStatusCode.ServiceUnavailable => new AnswerException(
                    "Лупа сейчас очень занята",
                    "Много вопросов одновременно. Подожди минуту и отправь ещё раз — вопрос не списан."),
                // The thing that needs fixing is the picture, not the question.
                HttpStatusCode.BadRequest when reply?.Error == "image_too_large" =>
                    new AnswerException(
                        "Картинка слишком большая",
                        "Выдели на экране только саму задачу."),
                _ => new AnswerException(
                    "ИИ не ответил",
                    "Попробуй ещё раз через минуту — вопрос не списан."),
            };
        }
    }

    /// <summary>Maps the two token failures onto the same kind of sentence the
    /// network catches below carry, so an expired session reads as one line
    /// instead of a raw status code.</summary>
    async Task<string> Token(bool forceRefresh)
    {
        try { return await _getToken(forceRefresh); }
        catch (SessionExpiredException)
        {
            throw new AnswerException(
                "Нужно войти заново",
                "Вход на этом компьютере устарел.");
        }
        catch (AuthException e)
        {
            throw new AnswerException("Нет связи с сервером Лупы", e.Message);
        }
    }

    async Task<HttpResponseMessage> SendAsync(
        object body, string token, CancellationToken ct)
    {
        // TrimEnd makes "base" and "base/" both give "base/ask". The message is disposed once the
        // response has been returned.
        using var message = new HttpRequestMessage(HttpMethod.Post, _baseUrl.TrimEnd('/') + "/ask")
        {
            Content = JsonContent.Create(body, options: Json),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // A TaskCanceledException while ct is not cancelled is the 120 s client timeout.
        // Cancellation by the caller is not caught and propagates unchanged.
        try
        {
            return await Http.SendAsync(message, ct);
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Offline or DNS failure — not the gateway's fault, and not a quota.
            throw new AnswerException("Нет связи с сервером Лупы", "Проверь интернет и попробуй ещё раз.");
        }
    }

    /// <summary>True when the gateway answers its liveness ping.</summary>
    public static async Task<bool> IsServerReadyAsync(string baseUrl, CancellationToken ct = default)
    {
        try
        {
            // GetFromJsonAsync throws on a non-success status. A missing or false Ok also counts
            // as not ready.
            var health = await Http.GetFromJsonAsync<Health>(baseUrl.TrimEnd('/') + "/health", Json, ct);
            return health?.Ok == true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return false;
        }
    }

    // The gateway can send a body that is not JSON — ReadFromJsonAsync throws
    // JsonException on that. An unreadable body counts as no body at all.
    static async Task<Reply?> ReadReply(HttpResponseMessage response, CancellationToken ct)
    {
        try { return await response.Content.ReadFromJsonAsync<Reply>(Json, ct); }
        catch (JsonException) { return null; }
    }

    // Error is "image_too_large" when the gateway's own cap bites.
    sealed record Reply(string? Answer, int? TokensLeft, string? Error);

    sealed record Health(bool Ok, string? Model);

    /// <summary>
    /// Longest side capped and flattened onto white before it leaves the
    /// process. The bit being asked about — a math sign, an ОГЭ page —
    /// survives the resample easily.
    /// </summary>
    static byte[] EncodeJpeg(BitmapSource image)
    {
        // The image is never upscaled. For example, 2560×1440 gives 1280/2560 = 0.5, so it becomes
        // 1280×720, while 800×600 keeps scale 1.0.
        var scale = Math.Min(1.0, MaxImageSide / (double)Math.Max(image.PixelWidth, image.PixelHeight));
        BitmapSource sized = scale < 1.0
            ? new TransformedBitmap(image, new ScaleTransform(scale, scale))
            : image;

        // JPEG has no alpha, and transparency would encode as black.
        // Flatten onto white so the model never sees a black background.
        if (sized.Format != PixelFormats.Bgr24
            && sized.Format != PixelFormats.Bgr32)
        {
            var flat = new DrawingVisual();
            using (var dc = flat.RenderOpen())
            {
                var rect = new Rect(0, 0, sized.PixelWidth, sized.PixelHeight);
                dc.DrawRectangle(Brushes.White, null, rect);
                dc.DrawImage(sized, rect);
            }
            // At 96 DPI one drawing unit is one pixel, so the rect drawn above fills the bitmap
            // exactly.
            var target = new RenderTargetBitmap(
                sized.PixelWidth, sized.PixelHeight, 96, 96, PixelFormats.Pbgra32);
            target.Render(flat);
            sized = target;
        }

        var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
        encoder.Frames.Add(BitmapFrame.Create(sized));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
