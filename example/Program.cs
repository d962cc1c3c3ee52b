/*
 * Loads the input as a GDocument, prints its extracted data, fills it from NAME=VALUE arguments
 * held as one row of a Main table, saves it to the output path and prints the data again.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Telvovio.Documents;

// Použití: dotnet run --project example -- VSTUP VYSTUP [--docx] [JMENO=HODNOTA ...]
if (args.Length < 2)
{
    Console.Error.WriteLine("Použití: VSTUP VYSTUP [--docx] [JMENO=HODNOTA ...]");
    return 2;
}
bool docx = args.Contains("--docx");
using var input = new MemoryStream(File.ReadAllBytes(args[0]));
GDocument document = GDocument.Create(Path.GetFileName(args[0]), input, docx);
if (document == null)
{
    Console.WriteLine("Dokument není podporován: " + args[0]);
    return 1;
}
Console.WriteLine(((GDocumentDataSet)document.Extract()).GetDataText());

var main = new DataTable("Main");
DataRow row = main.NewRow();
foreach (string[] pair in args.Skip(2).Where(a => a.Contains('=')).Select(a => a.Split('=', 2)))
{
    // Split with a limit of 2 keeps any later '=' in the value (A=b=c gives A and b=c), and a name
    // given twice makes Columns.Add throw.
    main.Columns.Add(pair[0]);
    row[pair[0]] = pair[1];
}
main.Rows.Add(row);
document.Feed(row);

using (var output = new FileStream(args[1], FileMode.Create))
    document.SaveTo(args[1], output);
Console.WriteLine(((GDocumentDataSet)document.Extract()).GetDataText());
document.Close();
return 0;
