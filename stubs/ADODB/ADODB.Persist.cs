// Part of the ADODB stand-in (COM ADO does not exist on Mono): ADO's XML persistence format, the
// file Recordset.Save writes with adPersistXML and Recordset.Open reads back, written from the
// format's published description.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ADODB
{
    public enum PersistFormatEnum
    {
        adPersistADTG = 0,
        adPersistXML = 1
    }

    /// <summary>
    /// A schema of one s:AttributeType per field, then rs:data with one z:row per record, each
    /// non-null value an attribute named by its field (a name that cannot be an XML attribute
    /// gets an alias, the field's name going in rs:name). Text fields only: the callers persist
    /// nothing else.
    /// </summary>
    internal static class XmlPersistence
    {
        private static readonly XNamespace S = "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882";
        private static readonly XNamespace Dt = "uuid:C2F41010-65B3-11d1-A29F-00AA00C14882";
        private static readonly XNamespace Rs = "urn:schemas-microsoft-com:rowset";
        private static readonly XNamespace Z = "#RowsetSchema";

        /// <summary>Writes a new file; one already at path is an error, as in ADO.</summary>
        internal static void Write(DataTable table, string path)
        {
            DataColumn[] columns = table.Columns.Cast<DataColumn>().ToArray();
            DataColumn other = columns.FirstOrDefault(c => c.DataType != typeof(string));
            if (other != null)
            {
                throw new NotSupportedException("The ADODB stand-in saves text fields only; " + other.ColumnName + " is " + other.DataType.Name + ".");
            }
            string[] names = new string[columns.Length];
            for (int i = 0; i < columns.Length; i++)
            {
                names[i] = IsAttributeName(columns[i].ColumnName) ? columns[i].ColumnName : null;
            }
            for (int i = 0, alias = 0; i < columns.Length; i++)
            {
                while (names[i] == null)
                {
                    string name = "c" + alias++;
                    names[i] = names.Contains(name) ? null : name;
                }
            }

            var rowType = new XElement(S + "ElementType", new XAttribute("name", "row"), new XAttribute("content", "eltOnly"),
                columns.Select((c, i) => new XElement(S + "AttributeType",
                    new XAttribute("name", names[i]),
                    names[i] == c.ColumnName ? null : new XAttribute(Rs + "name", c.ColumnName),
                    new XAttribute(Rs + "number", i + 1),
                    c.AllowDBNull ? new XAttribute(Rs + "nullable", "true") : null,
                    new XAttribute(Rs + "writeunknown", "true"),
                    new XElement(S + "datatype", new XAttribute(Dt + "type", "string"), c.MaxLength > 0 ? new XAttribute(Dt + "maxLength", c.MaxLength) : null))),
                new XElement(S + "extends", new XAttribute("type", "rs:rowbase")));
            var data = new XElement(Rs + "data", table.Rows.Cast<DataRow>().Select(r =>
                new XElement(Z + "row", columns.Select((c, i) => r.IsNull(c) ? null : new XAttribute(names[i], r[c])))));
            var root = new XElement("xml",
                new XAttribute(XNamespace.Xmlns + "s", S), new XAttribute(XNamespace.Xmlns + "dt", Dt),
                new XAttribute(XNamespace.Xmlns + "rs", Rs), new XAttribute(XNamespace.Xmlns + "z", Z),
                new XElement(S + "Schema", new XAttribute("id", "RowsetSchema"), rowType), data);

            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = true, Indent = true, IndentChars = "\t" };
            using (var stream = new FileStream(path, FileMode.CreateNew))
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                root.Save(writer);
            }
        }

        /// <summary>
        /// The records of a saved file, every field as text (a field of another type keeps the
        /// value as written); a missing attribute is a null.
        /// </summary>
        internal static DataTable Read(string path)
        {
            XElement root = XDocument.Load(path).Root;
            XElement rowType = root?.Element(S + "Schema")?.Elements(S + "ElementType").FirstOrDefault(e => (string)e.Attribute("name") == "row");
            if (rowType == null)
            {
                throw new FormatException(path + " is not a recordset saved in ADO's XML format.");
            }
            var table = new DataTable();
            var attributes = new List<XName>();
            foreach (XElement field in rowType.Elements(S + "AttributeType"))
            {
                attributes.Add((string)field.Attribute("name"));
                DataColumn column = table.Columns.Add((string)field.Attribute(Rs + "name") ?? (string)field.Attribute("name"), typeof(string));
                XElement type = field.Element(S + "datatype");
                if (((string)type?.Attribute(Dt + "type") ?? "string") == "string" && int.TryParse((string)type?.Attribute(Dt + "maxLength"), out int size) && size > 0)
                {
                    column.MaxLength = size;
                }
            }
            foreach (XElement row in root.Element(Rs + "data")?.Elements(Z + "row") ?? Enumerable.Empty<XElement>())
            {
                table.Rows.Add(attributes.Select(a => (object)(string)row.Attribute(a) ?? DBNull.Value).ToArray());
            }
            table.AcceptChanges();
            return table;
        }

        private static bool IsAttributeName(string name)
        {
            try
            {
                XmlConvert.VerifyNCName(name);
                return !name.StartsWith("xml", StringComparison.OrdinalIgnoreCase);
            }
            catch (XmlException)
            {
                return false;
            }
        }
    }
}
