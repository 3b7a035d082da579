// Stand-in for Aspose.Pdf.Facades' PdfFileEditor (paid vendor library, not served): page extraction done by PDFsharp.
using System;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Aspose.Pdf.Facades
{
    public class PdfFileEditor
    {
        public bool Extract(Stream inputStream, int startPage, int endPage, Stream outputStream)
        {
            try
            {
                var source = PdfReader.Open(inputStream, PdfDocumentOpenMode.Import);
                var extracted = new PdfDocument();
                for (var page = startPage; page <= endPage; page++)
                {
                    extracted.AddPage(source.Pages[page - 1]);
                }

                extracted.Save(outputStream, false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
