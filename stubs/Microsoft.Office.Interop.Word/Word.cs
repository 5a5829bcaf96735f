// Stand-in for Microsoft Word's interop assembly. Word is a host program that cannot run here,
// so this holds only the members the site calls. Saving as PDF hands the document to
// LibreOffice (soffice --headless --convert-to pdf) and leaves the PDF at the path asked for.
using System;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Office.Interop.Word
{
    public enum WdSaveFormat
    {
        wdFormatPDF = 17
    }

    public class Application
    {
        public Application()
        {
            Documents = new Documents();
        }

        public Documents Documents { get; private set; }

        /// <summary>
        /// Does nothing in this stub, whereas Word's Quit closes the Word application.
        /// </summary>
        public void Quit(object SaveChanges = null)
        {
        }
    }

    public class Documents
    {
        public Document Open(string FileName)
        {
            if (!File.Exists(FileName))
            {
                throw new FileNotFoundException("Không tìm thấy tài liệu.", FileName);
            }
            return new Document(FileName);
        }
    }

    public class Document
    {
        private readonly string path;

        internal Document(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Only PDF is accepted in this stub, converted by LibreOffice; Word's SaveAs2 writes many
        /// formats itself.
        /// </summary>
        public void SaveAs2(string FileName, WdSaveFormat FileFormat)
        {
            if (FileFormat != WdSaveFormat.wdFormatPDF)
            {
                throw new NotSupportedException(FileFormat.ToString());
            }
            string outDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(outDir);
            try
            {
                string profile = new Uri(Path.Combine(Path.GetTempPath(), "brivotix-soffice")).AbsoluteUri;
                var start = new ProcessStartInfo("soffice",
                    "-env:UserInstallation=" + profile + " --headless --norestore --convert-to pdf --outdir \"" + outDir + "\" \"" + path + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var process = Process.Start(start))
                {
                    string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    string pdf = Path.Combine(outDir, Path.GetFileNameWithoutExtension(path) + ".pdf");
                    if (!File.Exists(pdf))
                    {
                        throw new IOException("LibreOffice không tạo được PDF: " + output);
                    }
                    File.Copy(pdf, FileName, true);
                }
            }
            finally
            {
                Directory.Delete(outDir, true);
            }
        }

        /// <summary>
        /// Empty here, whereas Word's Close closes the document.
        /// </summary>
        public void Close(object SaveChanges = null)
        {
        }
    }
}
