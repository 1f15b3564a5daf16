/*
 * Lists the installed Windows printers, or prints a PDF by turning each page into a bitmap with
 * Windows.Data.Pdf and sending the bitmaps through a System.Drawing PrintDocument. Main picks the
 * command from the first argument and writes errors to stderr, returning 0 on success, 1 on usage
 * errors, failures or an empty PDF, 2 if the printer is not found and 3 if it is offline. Print
 * checks the printer against the installed list and the WMI offline map, renders every page first,
 * then prints them through two event handlers that share a page counter. An optional sixth
 * argument sends output to a file, or writes PNG previews to a folder when it starts with
 * "preview:".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Management;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

static class PrintHelper {
    static int Main(string[] args) {
        var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        var stderr = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true };
        try {
            if (args.Length >= 1 && args[0] == "list") { List(stdout); return 0; }
            if (args.Length >= 3 && args[0] == "print") {
                // If parsing fails, copies becomes 0. The clamp below raises that to 1 and caps
                // large values, so "abc" gives 1 and "50" gives 20.
                int copies = 1; if (args.Length >= 4) int.TryParse(args[3], out copies);
                return Print(args[1], args[2], Math.Max(1, Math.Min(20, copies)),
                    args.Length >= 5 ? args[4] : "Brataren", args.Length >= 6 ? args[5] : null, stderr);
            }
            stderr.WriteLine("usage: list | print <printer> <pdf> [copies] [jobName]"); return 1;
        } catch (Exception e) { stderr.WriteLine(e.GetBaseException().Message); return 1; }
    }

    /// <summary>
    /// Blocks by checking the status every 5 ms instead of awaiting. An errored or canceled
    /// operation throws its ErrorCode, or a generic exception if that is null.
    /// </summary>
    static T Wait<T>(Windows.Foundation.IAsyncOperation<T> op) {
        while (op.Status == Windows.Foundation.AsyncStatus.Started) System.Threading.Thread.Sleep(5);
        if (op.Status != Windows.Foundation.AsyncStatus.Completed) throw op.ErrorCode ?? new Exception("operation failed");
        return op.GetResults();
    }
    static void Wait(Windows.Foundation.IAsyncAction op) {
        while (op.Status == Windows.Foundation.AsyncStatus.Started) System.Threading.Thread.Sleep(5);
        if (op.Status != Windows.Foundation.AsyncStatus.Completed) throw op.ErrorCode ?? new Exception("operation failed");
    }
    static byte[] ReadAll(InMemoryRandomAccessStream ras) {
        uint size = (uint)ras.Size;
        var reader = new DataReader(ras.GetInputStreamAt(0));
        // LoadAsync must finish before ReadBytes can take the bytes from the reader's buffer.
        Wait(reader.LoadAsync(size));
        var buf = new byte[size];
        reader.ReadBytes(buf);
        return buf;
    }

    /// <summary>
    /// The map ignores case in printer names. A printer counts as offline if WorkOffline is true or
    /// PrinterStatus is 7. If the WMI query throws, the map is empty and every printer is treated
    /// as online.
    /// </summary>
    static Dictionary<string, bool> OfflineMap() {
        // WorkOffline + PrinterStatus via WMI.
        var m = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        try {
            using (var s = new ManagementObjectSearcher("SELECT Name, WorkOffline, PrinterStatus FROM Win32_Printer")) {
                foreach (ManagementObject o in s.Get()) {
                    bool off = o["WorkOffline"] is bool && (bool)o["WorkOffline"];
                    if (o["PrinterStatus"] != null && Convert.ToInt32(o["PrinterStatus"]) == 7) off = true;
                    m[(string)o["Name"]] = off;
                }
            }
        } catch { }
        return m;
    }

    /// <summary>
    /// Writes one line per printer: the name with tabs replaced by spaces, then a default flag and
    /// an offline flag, each 1 or 0 and separated by tabs. If reading the default printer throws,
    /// def stays empty and no printer is marked as default.
    /// </summary>
    static void List(StreamWriter w) {
        string def = "";
        try { def = new PrinterSettings().PrinterName; } catch { }
        var off = OfflineMap();
        foreach (string name in PrinterSettings.InstalledPrinters) {
            bool o; off.TryGetValue(name, out o);
            w.WriteLine(name.Replace("\t", " ") + "\t" + (name == def ? "1" : "0") + "\t" + (o ? "1" : "0"));
        }
    }

    static int Print(string printer, string pdfPath, int copies, string jobName, string toFile, StreamWriter err) {
        bool exists = false;
        // Replaces the given name with the installed name's exact case, so the offline lookup and
        // PrinterName get the name as Windows stores it.
        foreach (string p in PrinterSettings.InstalledPrinters)
            if (string.Equals(p, printer, StringComparison.OrdinalIgnoreCase)) { printer = p; exists = true; }
        if (!exists) { err.WriteLine("printer not found"); return 2; }
        bool off;
        if (OfflineMap().TryGetValue(printer, out off) && off) { err.WriteLine("printer offline"); return 3; }

        var doc = new PrintDocument();
        doc.PrinterSettings.PrinterName = printer;
        if (!doc.PrinterSettings.IsValid) { err.WriteLine("printer not found"); return 2; }
        int dpi = 300, dpiV = 300;
        try {
            var res = doc.DefaultPageSettings.PrinterResolution;
            if (res.X > 0) dpi = res.X;
            if (res.Y > 0) dpiV = res.Y;
        } catch { }
        // Resolutions are clamped to 150–600 dpi. Non-positive values reported by the driver leave
        // the default of 300.
        dpi = Math.Max(150, Math.Min(600, dpi));
        dpiV = Math.Max(150, Math.Min(600, dpiV));

        var file = Wait(StorageFile.GetFileFromPathAsync(Path.GetFullPath(pdfPath)));
        var pdf = Wait(PdfDocument.LoadFromFileAsync(file));

        var pages = new List<Bitmap>();
        var sizes = new List<SizeF>();
        for (uint i = 0; i < pdf.PageCount; i++) {
            using (var page = pdf.GetPage(i)) {
                // Page sizes are in 96-per-inch units. A width of 816 gives 8.5 in, which renders
                // 2550 pixels wide at 300 dpi.
                double wIn = page.Size.Width / 96.0, hIn = page.Size.Height / 96.0;
                var opts = new PdfPageRenderOptions();
                opts.DestinationWidth = (uint)Math.Round(wIn * dpi);
                opts.DestinationHeight = (uint)Math.Round(hIn * dpiV);
                // An opaque white background makes transparent areas of the PDF print as white.
                opts.BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255);
                using (var ras = new InMemoryRandomAccessStream()) {
                    Wait(page.RenderToStreamAsync(ras, opts));
                    pages.Add(new Bitmap(new MemoryStream(ReadAll(ras))));
                }
                // Stores the size in hundredths of an inch, the unit used by PaperSize and by
                // GraphicsUnit.Display. For example, 8.5 in becomes 850.
                sizes.Add(new SizeF((float)(wIn * 100), (float)(hIn * 100))); // hundredths
            }
        }
        if (pages.Count == 0) { err.WriteLine("empty document"); return 1; }

        doc.DocumentName = jobName;
        doc.PrintController = new StandardPrintController();
        // Copies are made by repeating pages in PrintPage, so the driver's copy count stays at 1.
        doc.PrinterSettings.Copies = 1;
        string preview = null;
        // The "preview:" prefix is 8 characters, so "preview:C:\out" gives the folder C:\out.
        if (!string.IsNullOrEmpty(toFile) && toFile.StartsWith("preview:")) {
            preview = toFile.Substring(8);
            doc.PrintController = new PreviewPrintController();
        } else if (!string.IsNullOrEmpty(toFile)) {
            doc.PrinterSettings.PrintToFile = true;
            doc.PrinterSettings.PrintFileName = Path.GetFullPath(toFile);
        }
        doc.OriginAtMargins = false;
        doc.DefaultPageSettings.PaperSize = new PaperSize("Brataren", (int)Math.Round(sizes[0].Width), (int)Math.Round(sizes[0].Height));
        doc.DefaultPageSettings.Landscape = false;
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // Both handlers share index. QueryPageSettings runs before each PrintPage, and only
        // PrintPage advances index. With 3 pages and 2 copies, total is 6 and pages print as
        // 0,1,2,0,1,2.
        int total = pages.Count * copies, index = 0;
        doc.QueryPageSettings += (s, e) => {
            var size = sizes[index % pages.Count];
            e.PageSettings.PaperSize = new PaperSize("Brataren", (int)Math.Round(size.Width), (int)Math.Round(size.Height));
            e.PageSettings.Landscape = false;
            e.PageSettings.Margins = new Margins(0, 0, 0, 0);
        };
        doc.PrintPage += (s, e) => {
            var img = pages[index % pages.Count];
            var sz = sizes[index % pages.Count];
            var g = e.Graphics;
            g.PageUnit = GraphicsUnit.Display;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // With OriginAtMargins false, the origin is the corner of the printable area. Moving
            // back by the hard margins lines the image up with the physical paper edge.
            g.TranslateTransform(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY);
            g.DrawImage(img, new RectangleF(0, 0, sz.Width, sz.Height));
            index++;
            e.HasMorePages = index < total;
        };
        // Runs synchronously and fires both handlers until HasMorePages is false.
        doc.Print();
        if (preview != null) {
            Directory.CreateDirectory(preview);
            var infos = ((PreviewPrintController)doc.PrintController).GetPreviewPageInfo();
            for (int i = 0; i < infos.Length; i++) {
                var s = infos[i].PhysicalSize;
                // Preview bitmaps are twice the physical size in hundredths of an inch. Files are
                // named page{n}-{width}x{height}.png.
                using (var bmp = new Bitmap(Math.Max(1, s.Width * 2), Math.Max(1, s.Height * 2)))
                using (var g = Graphics.FromImage(bmp)) {
                    g.Clear(Color.White);
                    g.DrawImage(infos[i].Image, 0, 0, bmp.Width, bmp.Height);
                    bmp.Save(Path.Combine(preview, "page" + (i + 1) + "-" + s.Width + "x" + s.Height + ".png"));
                }
            }
        }
        // The bitmaps stay alive until printing ends, because PrintPage draws each one again for
        // every copy.
        foreach (var p in pages) p.Dispose();
        return 0;
    }
}
