namespace CyneZo
{
    /// <summary>
    /// A field of a project, with the definition DtsFieldDef holds (a DtsFieldDef can be made
    /// as a copy of one).
    /// </summary>
    public class Field : DtsFieldDef
    {
    }
}
