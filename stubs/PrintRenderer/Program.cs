// Stands in for the DataGate print renderer, the program that PrintingProps names (the Renderer
// setting or the registry) and that the library starts with the path of a spool file: printJob
// (documentName, printToFile, printDevAttr) holding page elements of field elements (left, top,
// right, bottom in 0.1 mm, the field's text). It prints nothing: it writes each page as text,
// 6 lines and 10 columns to the inch, a field's text at its top left corner, cut to its width,
// pages parted by a form feed line, to the printToFile path, else beside the spool file (.txt).
// Usage: PrintRenderer.exe SPOOLFILE
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace PrintRenderer
{
    static class Program
    {
        const double LoMetricPerInch = 254, LinesPerInch = 6, ColumnsPerInch = 10;

        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: PrintRenderer SPOOLFILE");
                return 2;
            }
            var job = XDocument.Load(args[0]).Root;
            string output = (string)job.Attribute("printToFile");
            if (string.IsNullOrEmpty(output)) output = Path.ChangeExtension(args[0], ".txt");
            var text = string.Join("\f\n", job.Elements("page").Select(Page));
            // Written aside and moved, so that a reader never sees half a job.
            string temp = output + ".tmp";
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            if (File.Exists(output)) File.Delete(output);
            File.Move(temp, output);
            return 0;
        }

        static int Grid(XElement field, string name, double perInch) =>
            (int)Math.Round((int)field.Attribute(name) * perInch / LoMetricPerInch);

        static string Page(XElement page)
        {
            var lines = new List<StringBuilder>();
            foreach (var field in page.Elements("field"))
            {
                int row = Grid(field, "top", LinesPerInch), col = Grid(field, "left", ColumnsPerInch);
                int width = Math.Max(1, Grid(field, "right", ColumnsPerInch) - col);
                // the field's own text; its prop elements come before it
                string value = string.Concat(field.Nodes().OfType<XText>().Select(t => t.Value));
                if (value.Length > width) value = value.Substring(0, width);
                while (lines.Count <= row) lines.Add(new StringBuilder());
                var line = lines[row];
                if (line.Length < col + value.Length) line.Append(' ', col + value.Length - line.Length);
                line.Remove(col, value.Length).Insert(col, value);
            }
            return string.Concat(lines.Select(l => l.ToString().TrimEnd() + "\n"));
        }
    }
}
