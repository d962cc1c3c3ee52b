namespace Telvovio.Documents
{
    public interface IGDocumentIncludeText
    {
        /// <summary>
        /// Nahradi jeden String druhym v textu, ktery budeme v dokumentu vkladat.
        /// </summary>
        void ReplaceIncludeText(string oldValue, string newValue);
    }
}
