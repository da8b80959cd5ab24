using FFmpeg.AutoGen;

namespace ZenbeZa.Engine.Encoding;

/// <summary>Codificador H.264 de baja latencia (sin B-frames) sobre FFmpeg: frames BGRA de la
/// pantalla, escalados por un factor, a unidades de acceso Annex-B.</summary>
public sealed unsafe class H264Encoder : IDisposable
{
    private readonly int _srcWidth, _srcHeight;
    private AVCodecContext* _ctx;
    private SwsContext* _sws;
    private AVFrame* _frame;
    private AVPacket* _packet;
    private readonly long _start = Environment.TickCount64;
    private bool _keyframe = true;

    /// <summary>Las bibliotecas nativas de ffmpeg se cargan de esa carpeta junto al programa. No
    /// lanza si está vacía: lo hace el primer codificador.</summary>
    public static void Initialize(string dir)
    {
        ffmpeg.RootPath = dir;
        DynamicallyLoadedBindings.Initialize();
    }

    public int Width { get; }
    public int Height { get; }

    public H264Encoder(int width, int height, double scale, int fps, int kbps)
    {
        _srcWidth = width;
        _srcHeight = height;
        // x264 necesita dimensiones pares.
        Width = Math.Max(2, (int)(width * scale) & ~1);
        Height = Math.Max(2, (int)(height * scale) & ~1);
        AVCodec* codec;
        try { codec = ffmpeg.avcodec_find_encoder_by_name("libx264"); }
        catch (Exception ex) when (ex is NotSupportedException or DllNotFoundException or EntryPointNotFoundException)
        {
            throw new InvalidOperationException($"No se pudieron cargar las bibliotecas de ffmpeg de «{ffmpeg.RootPath}»", ex);
        }
        if (codec == null) throw new InvalidOperationException("Este ffmpeg no trae el codificador libx264");
        try
        {
            _ctx = ffmpeg.avcodec_alloc_context3(codec);
            _ctx->width = Width;
            _ctx->height = Height;
            _ctx->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
            // Marcas de tiempo en milisegundos: la cadencia cambia con la red.
            _ctx->time_base = new AVRational { num = 1, den = 1000 };
            _ctx->max_b_frames = 0;
            _ctx->gop_size = int.MaxValue; // los keyframes los pide quien llama
            ffmpeg.av_opt_set(_ctx->priv_data, "preset", "ultrafast", 0);
            ffmpeg.av_opt_set(_ctx->priv_data, "tune", "zerolatency", 0);
            ffmpeg.av_opt_set(_ctx->priv_data, "profile", "baseline", 0);
            ffmpeg.av_opt_set(_ctx->priv_data, "forced-idr", "1", 0);
            ApplyRate(kbps, fps);
            Check(ffmpeg.avcodec_open2(_ctx, codec, null), "avcodec_open2");
            _frame = ffmpeg.av_frame_alloc();
            _frame->format = (int)AVPixelFormat.AV_PIX_FMT_YUV420P;
            _frame->width = Width;
            _frame->height = Height;
            Check(ffmpeg.av_frame_get_buffer(_frame, 0), "av_frame_get_buffer");
            _packet = ffmpeg.av_packet_alloc();
            _sws = ffmpeg.sws_getContext(width, height, AVPixelFormat.AV_PIX_FMT_BGRA, Width, Height,
                AVPixelFormat.AV_PIX_FMT_YUV420P, ffmpeg.SWS_BILINEAR, null, null, null);
            if (_sws == null) throw new InvalidOperationException("sws_getContext: no se pudo crear el escalador");
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>Pide que el próximo frame sea un keyframe (IDR).</summary>
    public void RequestKeyframe() => _keyframe = true;

    /// <summary>Nuevo objetivo del control de tasa; libx264 lo aplica en el siguiente frame.</summary>
    public void SetRate(int kbps, int fps) => ApplyRate(kbps, fps);

    private void ApplyRate(int kbps, int fps)
    {
        _ctx->bit_rate = kbps * 1000L;
        _ctx->rc_max_rate = kbps * 1000L;
        // Búfer de unos dos frames: la latencia manda sobre la calidad.
        _ctx->rc_buffer_size = (int)Math.Max(kbps * 1000L / Math.Max(1, fps) * 2, 20_000);
        _ctx->framerate = new AVRational { num = fps, den = 1 };
    }

    /// <summary>Codifica un frame BGRA (puntero y pitch de fila, como MapLastFrame los entrega).
    /// Devuelve la unidad de acceso Annex-B, o null si el codificador aún no la tiene.</summary>
    public byte[]? Encode(IntPtr bgra, int rowPitch)
    {
        Check(ffmpeg.av_frame_make_writable(_frame), "av_frame_make_writable");
        var src = new[] { (byte*)bgra };
        var srcStride = new[] { rowPitch };
        var dst = new[] { _frame->data[0], _frame->data[1], _frame->data[2] };
        var dstStride = new[] { _frame->linesize[0], _frame->linesize[1], _frame->linesize[2] };
        ffmpeg.sws_scale(_sws, src, srcStride, 0, _srcHeight, dst, dstStride);
        _frame->pts = Environment.TickCount64 - _start;
        _frame->pict_type = _keyframe ? AVPictureType.AV_PICTURE_TYPE_I : AVPictureType.AV_PICTURE_TYPE_NONE;
        _keyframe = false;
        Check(ffmpeg.avcodec_send_frame(_ctx, _frame), "avcodec_send_frame");
        using var output = new MemoryStream();
        while (true)
        {
            var ret = ffmpeg.avcodec_receive_packet(_ctx, _packet);
            if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF) break;
            Check(ret, "avcodec_receive_packet");
            output.Write(new ReadOnlySpan<byte>(_packet->data, _packet->size));
            ffmpeg.av_packet_unref(_packet);
        }
        return output.Length > 0 ? output.ToArray() : null;
    }

    private static void Check(int ret, string what)
    {
        if (ret >= 0) return;
        var buf = stackalloc byte[256];
        ffmpeg.av_strerror(ret, buf, 256);
        throw new InvalidOperationException($"{what}: {new string((sbyte*)buf)} ({ret})");
    }

    public void Dispose()
    {
        if (_sws != null) { ffmpeg.sws_freeContext(_sws); _sws = null; }
        if (_frame != null) { var f = _frame; ffmpeg.av_frame_free(&f); _frame = null; }
        if (_packet != null) { var p = _packet; ffmpeg.av_packet_free(&p); _packet = null; }
        if (_ctx != null) { var c = _ctx; ffmpeg.avcodec_free_context(&c); _ctx = null; }
    }
}
