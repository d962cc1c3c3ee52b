namespace Telvovio.Documents
{
    /// <summary>
    /// Values are explicit, so renumbering breaks any stored or cast integer.
    /// </summary>
    internal enum DocxTypes:int
    {
        Classic=0,//pokud nebudeme potrebovat zadny specialni typ, bude se psat text. V opacnem pripade se pouzije textbox
        TextBox=1
    }
}
