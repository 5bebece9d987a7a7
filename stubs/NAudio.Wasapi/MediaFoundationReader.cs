// Stand-in for NAudio.Wasapi's MediaFoundationReader on Linux: decodes the file with ffmpeg into a temporary 16-bit WAV.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace NAudio.Wave
{
    public class MediaFoundationReader : WaveStream
    {
        private readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
        private readonly WaveFileReader reader;

        public MediaFoundationReader(string file)
        {
            // The whole file is decoded to a temporary WAV before the constructor returns, unlike
            // Media Foundation, which decodes as it reads. If ffmpeg is missing, the constructor
            // throws InvalidOperationException.
            var start = new ProcessStartInfo("ffmpeg", $"-v error -nostdin -i {Quote(file)} -f wav -acodec pcm_s16le {Quote(temp)}")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            string error;
            int exit;
            try
            {
                using var ffmpeg = Process.Start(start);
                error = ffmpeg.StandardError.ReadToEnd();
                ffmpeg.WaitForExit();
                exit = ffmpeg.ExitCode;
            }
            catch (Win32Exception e)
            {
                throw new InvalidOperationException("MediaFoundationReader needs ffmpeg on the PATH to decode " + file, e);
            }
            if (exit != 0 || !File.Exists(temp))
            {
                File.Delete(temp);
                throw new COMException($"Could not decode {file}: {error.Trim()}", unchecked((int)0xC00D36C4));
            }
            reader = new WaveFileReader(temp);
        }

        private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        public override WaveFormat WaveFormat => reader.WaveFormat;
        public override long Length => reader.Length;

        public override long Position
        {
            get => reader.Position;
            set => reader.Position = value;
        }

        public override int Read(byte[] buffer, int offset, int count) => reader.Read(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing && reader != null)
            {
                reader.Dispose();
                File.Delete(temp);
            }
            base.Dispose(disposing);
        }
    }
}
