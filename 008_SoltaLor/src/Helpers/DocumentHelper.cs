using Corel.Interop.VGCore;

namespace SoltaLor.Helpers
{
    /// <summary>
    /// Ajustes do documento antes de medir as formas.
    /// </summary>
    public static class DocumentHelper
    {
        /// <summary>
        /// Sets the document's unit to millimetres, so the lengths read from its curves are in mm.
        /// A null document is left alone.
        /// </summary>
        public static void ConfigureDocument(Document doc)
        {
            if (doc == null) return;
            doc.Unit = cdrUnit.cdrMillimeter;
        }
    }
}
