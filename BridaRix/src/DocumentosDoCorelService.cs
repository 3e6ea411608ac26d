/*
 * Opens, finds, closes, saves and inspects documents in a Corel VGCore Application instance,
 * identifying documents by file path. Paths are compared after Normalizar, ignoring case, so
 * different spellings of the same file match. A document whose FullFileName read throws is skipped
 * by the open and close searches. The same failure makes ListarDocumentosAbertos return null,
 * which EstaAberto passes on as "unknown". Both save methods go through ExigirDocumentoAtivo,
 * which throws when no document is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BridaRix.Application.Interfaces;

namespace BridaRix
{
    public class DocumentosDoCorelService : IDocumentosDoCorelService
    {
        private readonly Corel.Interop.VGCore.Application _corelApp;

        public DocumentosDoCorelService(Corel.Interop.VGCore.Application corelApp)
        {
            // Fails at construction, so every method can use _corelApp without a null check.
            _corelApp = corelApp ?? throw new ArgumentNullException(nameof(corelApp));
        }

        public void AbrirDocumento(string caminho)
        {
            // A missing file fails here, before any open document is scanned or activated.
            if (!File.Exists(caminho))
                throw new FileNotFoundException("Arquivo não encontrado.", caminho);

            var alvo = Normalizar(caminho);

            foreach (Corel.Interop.VGCore.Document doc in _corelApp.Documents)
            {
                string docPath;

                // A document whose file name can't be read is skipped, so one bad document doesn't
                // stop the search.
                try
                {
                    docPath = doc.FullFileName;
                }
                catch
                {
                    continue;
                }

                // Documents with no file name are excluded, so they can never match the target.
                if (!string.IsNullOrEmpty(docPath) &&
                    string.Equals(Normalizar(docPath), alvo, StringComparison.OrdinalIgnoreCase))
                {
                    // An already open copy is brought to the front instead of being opened a
                    // second time.
                    doc.Activate();
                    return;
                }
            }

            // Reached only when no open document matches the normalized path.
            _corelApp.OpenDocument(caminho);
        }

        // Retorna false quando o documento tem alterações não salvas (fica aberto).
        public bool FecharDocumento(string caminho)
        {
            // Any failure is swallowed and ends in false, so false covers dirty, not found and
            // error alike.
            try
            {
                var alvo = Normalizar(caminho ?? "");

                foreach (Corel.Interop.VGCore.Document doc in _corelApp.Documents)
                {
                    string docPath;

                    try
                    {
                        docPath = doc.FullFileName;
                    }
                    catch
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(docPath) &&
                        string.Equals(Normalizar(docPath), alvo, StringComparison.OrdinalIgnoreCase))
                    {
                        // A document with unsaved changes is left open, and nothing is closed.
                        if (doc.Dirty)
                            return false;

                        doc.Close();
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        public bool? EstaAberto(string caminho)
        {
            var abertos = ListarDocumentosAbertos();

            // Null means the listing failed, and it is returned as null so callers can tell
            // "unknown" from "not open".
            if (abertos == null)
                return null;

            // A null path becomes "", which Normalizar returns unchanged; no listed path is blank,
            // so the answer is false.
            var alvo = Normalizar(caminho ?? "");

            foreach (var path in abertos)
            {
                if (string.Equals(Normalizar(path), alvo, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        public void LimparSelecao()
        {
            try
            {
                // Count is checked before ActiveDocument is read. Any failure is ignored, leaving
                // the selection as it was.
                if (_corelApp.Documents.Count > 0)
                    _corelApp.ActiveDocument?.ClearSelection();
            }
            catch
            {
            }
        }

        public Application.Interfaces.InfoDoDocumentoAtivo ObterDocumentoAtivo()
        {
            // With no documents the default info is returned, with Existe left false.
            var info = new Application.Interfaces.InfoDoDocumentoAtivo();

            try
            {
                if (_corelApp.Documents.Count == 0)
                    return info;

                var doc = _corelApp.ActiveDocument;

                if (doc == null)
                    return info;

                info.Existe = true;
                info.Titulo = doc.Title;
                info.Alterado = doc.Dirty;

                var path = doc.FullFileName;
                // A blank file name is stored as null.
                info.Caminho = string.IsNullOrWhiteSpace(path) ? null : path;
            }
            catch
            {
                // Fields already filled before the exception are kept in the returned info.
                info.LeituraFalhou = true;
            }

            return info;
        }

        public void SalvarDocumentoAtivo()
        {
            ExigirDocumentoAtivo().Save();
        }

        public void SalvarDocumentoAtivoComo(string caminho)
        {
            ExigirDocumentoAtivo().SaveAs(caminho);
        }

        public IList<string> ListarDocumentosAbertos()
        {
            try
            {
                var lista = new List<string>();

                foreach (Corel.Interop.VGCore.Document doc in _corelApp.Documents)
                {
                    // Unlike the searches, one unreadable FullFileName here fails the whole
                    // listing, and the method returns null.
                    var path = doc.FullFileName;

                    if (!string.IsNullOrWhiteSpace(path))
                        lista.Add(path);
                }

                return lista;
            }
            catch
            {
                return null;
            }
        }

        private Corel.Interop.VGCore.Document ExigirDocumentoAtivo()
        {
            // Count is checked first, so the active document is read only when at least one
            // document exists.
            var doc = _corelApp.Documents.Count > 0 ? _corelApp.ActiveDocument : null;

            if (doc == null)
                throw new InvalidOperationException("Nenhum documento aberto no CorelDRAW.");

            return doc;
        }

        private static string Normalizar(string caminho)
        {
            try
            {
                // For example, "C:\Pasta\Sub\..\" becomes "C:\Pasta". An invalid path comes back
                // unchanged from the catch.
                return Path.GetFullPath(caminho).TrimEnd('\\');
            }
            catch
            {
                return caminho;
            }
        }
    }
}
