// Stand-in for Windows' WinRT PDF API (Windows.Data.Pdf, Windows.Storage, Windows.Storage.Streams,
// Windows.Foundation, Windows.UI), which Mono doesn't have: only the members that PrintHelper calls.
// It hands the work on to poppler-utils: pdfinfo reads the pages' sizes, pdftoppm renders them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Windows.Foundation {
    public enum AsyncStatus { Started, Completed, Canceled, Error }
    public interface IAsyncAction { AsyncStatus Status { get; } Exception ErrorCode { get; } }
    public interface IAsyncOperation<T> { AsyncStatus Status { get; } Exception ErrorCode { get; } T GetResults(); }
    public struct Size { public double Width, Height; }

    // Runs its work on the thread pool; Status reads the task's state.
    class Operation<T> : IAsyncOperation<T>, IAsyncAction {
        readonly Task<T> task;
        public Operation(Func<T> work) { task = Task.Run(work); }
        public AsyncStatus Status {
            get {
                if (!task.IsCompleted) return AsyncStatus.Started;
                return task.IsFaulted ? AsyncStatus.Error : task.IsCanceled ? AsyncStatus.Canceled : AsyncStatus.Completed;
            }
        }
        public Exception ErrorCode { get { return task.Exception == null ? null : task.Exception.GetBaseException(); } }
        public T GetResults() { return task.Result; }
    }
}

namespace Windows.UI {
    public struct Color {
        public byte A, R, G, B;
        public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color { A = a, R = r, G = g, B = b }; }
    }
}

namespace Windows.Storage {
    using Windows.Foundation;

    public class StorageFile {
        public string Path { get; private set; }
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) {
            return new Operation<StorageFile>(() => {
                if (!File.Exists(path)) throw new FileNotFoundException("file not found: " + path, path);
                return new StorageFile { Path = path };
            });
        }
    }
}

namespace Windows.Storage.Streams {
    using Windows.Foundation;

    public class InMemoryRandomAccessStream : IDisposable {
        internal readonly MemoryStream Data = new MemoryStream();
        public ulong Size { get { return (ulong)Data.Length; } }
        public Stream GetInputStreamAt(ulong position) {
            // Returns a plain System.IO.Stream over the bytes written so far, where Windows
            // returns an IInputStream; the reader sees only what the stream held at this call.
            return new MemoryStream(Data.GetBuffer(), (int)position, (int)Data.Length - (int)position, false);
        }
        public void Dispose() { Data.Dispose(); }
    }

    public class DataReader {
        readonly Stream input;
        readonly MemoryStream loaded = new MemoryStream();
        int read;
        public DataReader(Stream input) { this.input = input; }
        public IAsyncOperation<uint> LoadAsync(uint count) {
            return new Operation<uint>(() => {
                var buf = new byte[count];
                int n, total = 0;
                while (total < count && (n = input.Read(buf, total, (int)count - total)) > 0) total += n;
                loaded.Write(buf, 0, total);
                return (uint)total;
            });
        }
        public void ReadBytes(byte[] buffer) {
            if (loaded.Length - read < buffer.Length) throw new InvalidOperationException("not enough bytes loaded");
            Array.Copy(loaded.GetBuffer(), read, buffer, 0, buffer.Length);
            read += buffer.Length;
        }
    }
}

namespace Windows.Data.Pdf {
    using Windows.Foundation;
    using Windows.Storage;
    using Windows.Storage.Streams;

    public class PdfPageRenderOptions {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
        /// <summary>
        /// RenderToStreamAsync in this stub never reads BackgroundColor, so the color has no
        /// effect, unlike Windows, which paints the page's background with it.
        /// </summary>
        public Windows.UI.Color BackgroundColor { get; set; }
    }

    public class PdfDocument {
        string path;
        List<Size> sizes = new List<Size>();
        public uint PageCount { get { return (uint)sizes.Count; } }
        public PdfPage GetPage(uint index) { return new PdfPage(path, index, sizes[(int)index]); }

        public static IAsyncOperation<PdfDocument> LoadFromFileAsync(StorageFile file) {
            return new Operation<PdfDocument>(() => {
                var doc = new PdfDocument { path = file.Path };
                // pdfinfo stops at the last page; "Page    2 size: 595.276 x 841.89 pts (A4)" is in
                // points, which become 96-per-inch units.
                var info = Encoding.UTF8.GetString(Poppler.Run("pdfinfo", "-f 1 -l " + int.MaxValue + " \"" + file.Path + "\""));
                foreach (Match m in Regex.Matches(info, @"^Page\s+\d+ size:\s+([\d.]+) x ([\d.]+) pts", RegexOptions.Multiline))
                    doc.sizes.Add(new Size {
                        Width = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 96 / 72,
                        Height = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 96 / 72 });
                return doc;
            });
        }
    }

    public class PdfPage : IDisposable {
        readonly string path;
        readonly uint index;
        public Size Size { get; private set; }
        internal PdfPage(string path, uint index, Size size) { this.path = path; this.index = index; Size = size; }

        // The page comes back as a PNG of exactly DestinationWidth x DestinationHeight pixels.
        public IAsyncAction RenderToStreamAsync(InMemoryRandomAccessStream stream, PdfPageRenderOptions options) {
            return new Operation<bool>(() => {
                var png = Poppler.Run("pdftoppm", "-png -f " + (index + 1) + " -l " + (index + 1) + " -scale-to-x " + options.DestinationWidth
                    + " -scale-to-y " + options.DestinationHeight + " \"" + path + "\"");
                stream.Data.Write(png, 0, png.Length);
                return true;
            });
        }
        /// <summary>
        /// An empty body in this stub, since nothing is held open between calls, unlike Windows'
        /// PdfPage, whose Dispose releases the page.
        /// </summary>
        public void Dispose() { }
    }

    static class Poppler {
        // Runs a poppler tool and returns its output; a failure ends with the tool's own message.
        public static byte[] Run(string tool, string args) {
            var psi = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi)) {
                var err = p.StandardError.ReadToEndAsync();
                var output = new MemoryStream();
                p.StandardOutput.BaseStream.CopyTo(output);
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(err.Result.Trim().Length > 0 ? err.Result.Trim() : tool + " failed");
                return output.ToArray();
            }
        }
    }
}
