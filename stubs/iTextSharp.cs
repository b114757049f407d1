// Stand-in for what iTextSharp 5 has and iTextSharp.LGPLv2.Core lacks; compiled into the project, it wins there (CS0436).
extern alias lgpl;

namespace iTextSharp.text
{
    public class Font : lgpl::iTextSharp.text.Font
    {
        public Font(FontFamily family, float size, int style, BaseColor color) : base((int)family, size, style, color)
        {
        }

        public enum FontFamily
        {
            HELVETICA = lgpl::iTextSharp.text.Font.HELVETICA
        }
    }

    public class BaseColor : lgpl::iTextSharp.text.BaseColor
    {
        public static readonly BaseColor BLACK = new BaseColor(0, 0, 0);

        public BaseColor(int red, int green, int blue) : base(red, green, blue)
        {
        }
    }
}

namespace iTextSharp.text.pdf.parser
{
    using lgpl::iTextSharp.text.pdf;

    public interface ITextExtractionStrategy
    {
    }

    public class SimpleTextExtractionStrategy : ITextExtractionStrategy
    {
    }

    public static class PdfTextExtractor
    {
        // The strings that the page's Tj and TJ operators show.
        public static string GetTextFromPage(PdfReader reader, int pageNumber, ITextExtractionStrategy strategy)
        {
            string text = "";
            PdfContentParser parser = new PdfContentParser(new PrTokeniser(reader.GetPageContent(pageNumber)));
            // The strategy is ignored and the strings are joined with no spaces or line breaks,
            // unlike iTextSharp 5, whose SimpleTextExtractionStrategy inserts them from text
            // positions.
            for (var operands = parser.Parse(null); operands.Count > 0; operands = parser.Parse(operands))
            {
                string op = operands[operands.Count - 1].ToString();
                PdfArray array = operands[0] as PdfArray;
                foreach (PdfObject operand in array != null ? array.ArrayList : operands)
                {
                    if ((op == "Tj" || op == "TJ") && operand is PdfString)
                    {
                        text += ((PdfString)operand).ToUnicodeString();
                    }
                }
            }
            return text;
        }
    }
}
