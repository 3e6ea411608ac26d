using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Corel.Interop.VGCore;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using QuanoLia;
using BrineZo.Application;
using BrineZo.Domain;
using BrineZo.Domain.Geometria;

namespace BridaRix
{
    /// <summary>
    /// Tudo que fala com o CorelDRAW:
    /// <list type="bullet">
    /// <item><desc>lê a geometria das peças do modelo;</desc></item>
    /// <item><desc>monta o documento de corte, página por página, e grava o arquivo;</desc></item>
    /// <item><desc>gera o relatório em PDF, com o <c>PublishToPDF</c> do próprio Corel.</desc></item>
    /// </list>
    /// </summary>
    public class EncaixeNoCorelService : IEncaixeNoCorelService
    {
        private readonly Corel.Interop.VGCore.Application _corel;
        private const double PolegadasParaMm = 25.4;

        /// <summary>Faixa de material: retângulo cinza sem preenchimento na borda da página.</summary>
        private const string NomeDaFaixa = "Faixa_Material";

        /// <summary>O documento de corte aberto - o gerado ou o reaberto do disco.</summary>
        private Document _documentoDeCorte;

        /// <summary>
        /// O documento do modelo - guardado quando achado, para o resto da passada não pesquisar de novo
        /// nos documentos abertos.
        /// </summary>
        private Document _documentoDoModelo;

        /// <summary>
        /// Camada oculta e não imprimível onde ficam as fichas (<c>Tag_*</c>) das peças coladas no
        /// documento de corte - fora do grupo da peça.
        /// </summary>
        private const string NomeDaCamadaDeFichas = "IS_Fichas";

        /// <summary>
        /// Largura em polegadas (0,1 mm) do traço das curvas copiadas para o documento de corte.
        /// </summary>
        private const double LarguraDoTracoPol = 0.1 / PolegadasParaMm;

        public EncaixeNoCorelService(Corel.Interop.VGCore.Application corel)
        {
            _corel = corel ?? throw new ArgumentNullException(nameof(corel));
        }

        #region Leitura - a lista e a geometria das peças vêm do desenho, por nome

        /// <summary>
        /// Lê a geometria de cada peça a partir do desenho do <b>modelo</b> aberto no CorelDRAW:
        /// os elementos classificados, com os traços em milímetros, e a caixa do contorno em milímetros.
        ///
        /// <para><paramref name="classificar"/> recebe as formas simples do grupo da peça e devolve os
        /// itens a exportar.</para>
        /// </summary>
        public Dictionary<string, GeometriaDaPeca> LerGeometriaParaCorte(
            IEnumerable<string> nomesDasPecas,
            Func<IList<Shape>, IList<ItemDeExportacao>> classificar,
            double toleranciaMm,
            List<string> avisos,
            RegistroDeDiagnostico registro = null)
        {
            var log = registro;
            var geometrias = new Dictionary<string, GeometriaDaPeca>(StringComparer.OrdinalIgnoreCase);
            // Blank names are dropped and duplicates that differ only in case are removed, which
            // matches the case-insensitive dictionary that is returned.
            var lista = nomesDasPecas
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // An empty list returns an empty dictionary without looking for the model document, so
            // it never throws for missing the drawing.
            if (lista.Count == 0) return geometrias;

            // The model document is chosen by the first piece only. The other pieces are looked
            // for in that same document, and any that are missing only produce a warning.
            var doc = DocumentoDoModelo(lista[0])
                      ?? throw new InvalidOperationException(
                          "O desenho do modelo não está aberto no CorelDRAW (procurei a peça \"" + lista[0] +
                          "\" nos documentos abertos). Abra o desenho e tente de novo.");
            log?.Linha($"lendo {lista.Count} peça(s)-mestre de '{CaminhoDe(doc)}'");

            // O documento ativo antes de mexer - volta a ele no fim.
            Document ativoAntes = null;
            try { ativoAntes = _corel.ActiveDocument; } catch { }
            bool sujoAntes = false;
            try { sujoAntes = doc.Dirty; } catch { }
            // Read without try, so if the document closed in the meantime the method fails here
            // before changing anything.
            cdrUnit unidadeAntes = doc.Unit;

            try
            {
                doc.Activate();
                doc.Unit = cdrUnit.cdrInch; // lido em polegadas, convertido para milímetros

                foreach (var nome in lista)
                {
                    try
                    {
                        var grupo = AcharGrupoDaPeca(doc, nome);
                        if (grupo == null)
                        {
                            avisos?.Add($"'{nome}': peça não encontrada no desenho do modelo.");
                            continue;
                        }

                        // Formas simples do grupo, em todos os níveis - o que a classificação espera.
                        var candidatas = new List<Shape>();
                        foreach (Shape forma in ((IVGShapes)grupo.Shapes).FindShapes(
                                     null, cdrShapeType.cdrNoShape, true))
                            if (forma.Type != cdrShapeType.cdrGroupShape) candidatas.Add(forma);

                        var itens = classificar(candidatas);
                        // The classifier gets the document and can leave the unit changed. Reading
                        // LeftX, BottomY and curve nodes after that assumes inches, so the unit is
                        // forced again on every piece.
                        doc.Unit = cdrUnit.cdrInch; // a classificação pode ter trocado a unidade
                        AvisarCoresTrocadasPelaClasse(nome, itens, avisos, log);

                        var geo = new GeometriaDaPeca { Nome = nome };
                        foreach (var item in itens)
                        {
                            try
                            {
                                var elemento = LerElemento(doc, item, toleranciaMm, nome, avisos, log);
                                // Elements with no strokes and no text, such as an empty curve,
                                // are left out of the geometry.
                                if (elemento != null && (elemento.Tracos.Count > 0 || elemento.Texto != null))
                                    geo.Elementos.Add(elemento);
                            }
                            catch (Exception eu)
                            {
                                avisos?.Add($"'{nome}' · {item.NomeForma}: não lida ({eu.Message}).");
                                log?.Erro($"ler '{item.NomeForma}'", eu);
                            }
                        }

                        // Null when there is no Contorno_* shape or reading fails, and the piece
                        // is still returned.
                        geo.CaixaDoContorno = CaixaDoContorno(grupo, toleranciaMm);
                        geometrias[nome] = geo;
                        log?.Linha($"  '{nome}': {candidatas.Count} forma(s), {itens.Count} no filtro, {geo.Elementos.Count} lida(s): " +
                                   string.Join(", ", geo.Elementos.GroupBy(e => e.Elemento).Select(g => $"{g.Key}×{g.Count()}")));
                        log?.Linha("    cores: " + string.Join(", ", geo.Elementos.GroupBy(e => new { e.Elemento, e.Rgb })
                            .Select(g => $"{g.Key.Elemento} #{g.Key.Rgb:X6} (ACI {EscritorDeArquivoDeCorte.Aci(g.Key.Rgb)})×{g.Count()}")));
                    }
                    catch (Exception eu)
                    {
                        avisos?.Add($"'{nome}': erro ao ler a peça ({eu.Message}).");
                        log?.Erro($"ler a peça '{nome}'", eu);
                    }
                }
            }
            finally
            {
                // Restores the unit, the dirty flag and the active document even when a piece
                // fails. Each step is guarded on its own so one failure does not stop the others.
                try { doc.Unit = unidadeAntes; } catch { }
                // Putting Dirty back stops the temporary unit change and the text duplicates from
                // leaving the model drawing marked as modified.
                try { doc.Dirty = sujoAntes; } catch { } // a leitura não suja o desenho
                // The model document is activated during reading. The earlier one only comes back
                // if it was a different one.
                try { if (ativoAntes != null && !ReferenceEquals(ativoAntes, doc)) ativoAntes.Activate(); } catch { }
            }

            return geometrias;
        }

        /// <summary>
        /// O documento aberto que contém a peça: o guardado de antes, se ainda a tiver, ou o primeiro
        /// documento aberto (fora o de corte) com o grupo da peça. Nulo se nenhum a tiver.
        /// </summary>
        private Document DocumentoDoModelo(string umaPeca)
        {
            // O documento guardado, se ainda contém a peça.
            try
            {
                // Checking Pages.Count goes through COM and throws if the document was closed,
                // which makes the catch clear the cached document.
                if (_documentoDoModelo != null
                    && _documentoDoModelo.Pages.Count > 0
                    && AcharGrupoDaPeca(_documentoDoModelo, umaPeca) != null)
                    return _documentoDoModelo;
            }
            catch
            {
                _documentoDoModelo = null; // o documento guardado fechou no meio - esquece
            }

            // Algum documento aberto, que não seja o de corte, contém a peça?
            foreach (var doc in DocumentosAbertos())
            {
                if (ReferenceEquals(doc, _documentoDeCorte)) continue;
                // Skips any open file whose path contains "documento-de-corte", even when it is
                // not the one in _documentoDeCorte, so a saved cutting document is never taken as
                // the model.
                if (CaminhoDe(doc).IndexOf("documento-de-corte", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                try { if (AcharGrupoDaPeca(doc, umaPeca) != null) return _documentoDoModelo = doc; }
                catch { } // documento fechado no meio - tentamos o próximo
            }
            return null;
        }

        /// <summary>
        /// Avisa quando a classe de corte trocou a cor de um elemento: só o registro e a caixa de aviso,
        /// nada muda no desenho.
        /// </summary>
        private static void AvisarCoresTrocadasPelaClasse(string nomeDaPeca, IList<ItemDeExportacao> itens,
                                                          List<string> avisos, RegistroDeDiagnostico log)
        {
            if (itens == null) return;
            var grupos = itens
                .Where(i => i.CorAntesDaClasse != null)
                .GroupBy(i => new { Elemento = i.Elemento, Classe = i.Classe, Antes = i.CorAntesDaClasse, Cmyk = i.CorCmyk });
            foreach (var g in grupos)
            {
                var aviso = $"'{nomeDaPeca}': {g.Count()} forma(s) do elemento '{g.Key.Elemento}' saem na cor da classe " +
                            $"'{g.Key.Classe}' ({g.Key.Cmyk}) em vez da cor do elemento ({g.Key.Antes}). " +
                            "Se não era isso, corrija a classe na ficha da peça ou a cor da classe no filtro.";
                avisos?.Add(aviso);
                log?.Linha("  aviso: " + aviso);
            }
        }

        /// <summary>Lê um elemento: a cor, os traços em milímetros e, se for texto, o texto.</summary>
        private ElementoDeCorte LerElemento(Document doc, ItemDeExportacao item, double toleranciaMm,
                                            string nomeDaPeca, List<string> avisos, RegistroDeDiagnostico log)
        {
            var forma = item.Forma;

            // A cor sai da classe quando houver; sem cor de classe vale a original do desenho
            // (preto se não der para lê-la).
            int rgb;
            if (item.CorCmyk != null)
            {
                // The class colour wins over the drawing colour. It is CMYK converted to RGB in
                // the 0xRRGGBB format.
                rgb = EscritorDeArquivoDeCorte.RgbDeCmyk(item.CorCmyk);
            }
            else
            {
                rgb = RgbOriginal(forma, out var problemaDaCor);
                if (problemaDaCor != null)
                {
                    var aviso = $"'{nomeDaPeca}' · {item.NomeForma}: {problemaDaCor} - saiu em preto.";
                    avisos?.Add(aviso);
                    log?.Linha("  aviso: " + aviso);
                }
            }

            var elemento = new ElementoDeCorte
            {
                Elemento = item.Elemento,
                NomeDaForma = item.NomeForma,
                Rgb = rgb
            };

            if (forma.Type == cdrShapeType.cdrTextShape)
            {
                // Texto artístico vira texto: conteúdo, posição, altura e ângulo.
                string conteudo = "";
                double tamanhoPt = 12;
                try { conteudo = forma.Text.Story.Text; } catch { }
                try { tamanhoPt = forma.Text.Story.Size; } catch { }
                elemento.Texto = new TextoDeCorte
                {
                    Texto = conteudo,
                    Insercao = new Ponto2D(forma.LeftX * PolegadasParaMm, forma.BottomY * PolegadasParaMm),
                    // Altura a partir do tamanho em pontos, com o fator 0,7.
                    AlturaMm = tamanhoPt * PolegadasParaMm / 72.0 * 0.7,
                    AnguloGraus = SeguroAngulo(forma)
                };
                // Os traços do texto saem de um duplicado convertido em curvas, apagado em seguida -
                // o desenho do modelo não é alterado.
                Shape convertido = null;
                try
                {
                    // The duplicate is converted and deleted in finally, so the text in the model
                    // stays a text even if the conversion fails.
                    convertido = ((IVGShape)forma).Duplicate(0, 0);
                    convertido.ConvertToCurves();
                    elemento.Tracos.AddRange(LerTracos(convertido.Curve, toleranciaMm));
                }
                finally
                {
                    try { convertido?.Delete(); } catch { }
                }
                return elemento;
            }

            // Shapes that are not curves (rectangles, ellipses) are read through DisplayCurve.
            Curve curva = forma.Type == cdrShapeType.cdrCurveShape ? forma.Curve : forma.DisplayCurve;
            if (curva == null) return null;
            elemento.Tracos.AddRange(LerTracos(curva, toleranciaMm));
            return elemento;
        }

        /// <summary>
        /// A caixa do contorno <b>de corte</b> da peça (<c>Contorno_*</c>), em milímetros:
        /// [mínimo X, mínimo Y, máximo X, máximo Y], tirada dos pontos do traço. Nula quando o grupo
        /// não tem contorno de corte ou a leitura falha.
        /// </summary>
        private static double[] CaixaDoContorno(Shape grupo, double toleranciaMm)
        {
            try
            {
                Shape alvo = null;
                foreach (Shape forma in ((IVGShapes)grupo.Shapes).FindShapes(
                             null, cdrShapeType.cdrNoShape, true))
                {
                    string nome = "";
                    try { nome = forma.Name ?? ""; } catch { }
                    // The first shape whose name starts with Contorno_ wins, searching all levels
                    // of the group.
                    if (nome.StartsWith("Contorno_", StringComparison.OrdinalIgnoreCase))
                    {
                        alvo = forma; // o contorno de corte
                        break;
                    }
                }
                if (alvo == null) return null;

                var curva = alvo.Type == cdrShapeType.cdrCurveShape ? alvo.Curve : alvo.DisplayCurve;
                var pontos = LerTracos(curva, toleranciaMm).SelectMany(t => t.Pontos).ToList();
                if (pontos.Count == 0) return null;
                return new[]
                {
                    pontos.Min(p => p.X), pontos.Min(p => p.Y),
                    pontos.Max(p => p.X), pontos.Max(p => p.Y)
                };
            }
            catch
            {
                return null;
            }
        }

        private static double SeguroAngulo(Shape forma)
        {
            try { return forma.RotationAngle; } catch { return 0; }
        }

        /// <summary>
        /// Lê uma curva e quebra em traços, um por subcaminho. Segmento reto = o ponto final;
        /// segmento curvo = a Bézier achatada com a tolerância.
        /// </summary>
        private static List<TracoDeCorte> LerTracos(Curve curva, double toleranciaMm)
        {
            var tracos = new List<TracoDeCorte>();
            if (curva == null) return tracos;

            foreach (SubPath sub in curva.SubPaths)
            {
                var traco = new TracoDeCorte();
                try { traco.Fechado = sub.Closed; } catch { }

                try
                {
                    bool primeiro = true;
                    foreach (Segment seg in sub.Segments)
                    {
                        var inicio = Mm(seg.StartNode.PositionX, seg.StartNode.PositionY);
                        var fim = Mm(seg.EndNode.PositionX, seg.EndNode.PositionY);
                        // Only the first segment adds its start node. The following segments add
                        // only their end, because it is the next start, so points are not
                        // repeated.
                        if (primeiro) { traco.Pontos.Add(inicio); primeiro = false; }

                        if (seg.Type == cdrSegmentType.cdrCurveSegment)
                        {
                            var c1 = Mm(seg.StartingControlPointX, seg.StartingControlPointY);
                            var c2 = Mm(seg.EndingControlPointX, seg.EndingControlPointY);
                            EscritorDeArquivoDeCorte.AchatarBezier(inicio, c1, c2, fim, toleranciaMm, traco.Pontos);
                        }
                        else
                        {
                            traco.Pontos.Add(fim);
                        }
                    }
                }
                catch
                {
                    // Segmentos ilegíveis: usa a polilinha do subcaminho.
                    traco.Pontos.Clear();
                    Curve poli = sub.GetPolyline(0);
                    foreach (Node n in poli.Nodes) traco.Pontos.Add(Mm(n.PositionX, n.PositionY));
                }

                // Subpaths with fewer than 2 points are not a line and are dropped.
                if (traco.Pontos.Count >= 2) tracos.Add(traco);
            }
            return tracos;
        }

        private static Ponto2D Mm(double xPol, double yPol)
            => new Ponto2D(xPol * PolegadasParaMm, yPol * PolegadasParaMm);

        /// <summary>
        /// Cor RGB original da forma no desenho: o contorno, com o preenchimento de cor sólida como
        /// reserva (formas sem contorno). Qualquer falha vira preto, com o problema descrito em
        /// <paramref name="problema"/>.
        /// </summary>
        private int RgbOriginal(Shape forma, out string problema)
        {
            problema = null;
            try
            {
                Color cor = null;
                if (forma.Outline.Type != cdrOutlineType.cdrNoOutline)
                    cor = forma.Outline.Color;
                else if (forma.Fill.Type == cdrFillType.cdrUniformFill)
                    cor = forma.Fill.UniformColor;
                if (cor == null)
                {
                    problema = "sem cor no filtro e sem contorno/preenchimento de cor sólida no desenho";
                    return 0;
                }
                // Copying into an RGB colour and converting turns CMYK, spot or other models into
                // RGB before the channels are read.
                var rgb = _corel.CreateRGBColor(0, 0, 0);
                rgb.CopyAssign(cor);
                rgb.ConvertToRGB();
                // Packs it as 0xRRGGBB. Example: R 255, G 128, B 0 gives 0xFF8000. Black (0) is
                // also the value used on failure.
                return (rgb.RGBRed << 16) | (rgb.RGBGreen << 8) | rgb.RGBBlue;
            }
            catch (Exception ex)
            {
                problema = "não consegui ler a cor original no desenho (" + ex.Message + ")";
                return 0;
            }
        }

        #endregion

        #region Documento de corte - uma página por molde do casal

        /// <summary>
        /// Quantas páginas o documento de corte tem - 0 quando não há documento ou ele foi fechado.
        /// </summary>
        public int PaginasDoDocumentoDeCorte()
        {
            if (_documentoDeCorte == null) return 0;
            try { return _documentoDeCorte.Pages.Count; }
            catch { _documentoDeCorte = null; return 0; }
        }

        /// <summary>
        /// Grava o documento de corte aberto no caminho dado.
        /// </summary>
        public void SalvarDocumentoDeCorte(string caminho)
        {
            if (PaginasDoDocumentoDeCorte() == 0)
                throw new InvalidOperationException("O documento de corte não está mais aberto.");
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));
            // Outro documento aberto no mesmo caminho é fechado antes, sem salvar.
            foreach (var doc in DocumentosAbertos())
            {
                if (ReferenceEquals(doc, _documentoDeCorte)) continue;
                if (!MesmoArquivo(CaminhoDe(doc), caminho)) continue;
                // Closing another document with the same path, without saving, stops SaveAs from
                // failing or clashing with the file that is already open.
                try { doc.Dirty = false; doc.Close(); } catch { }
            }
            _documentoDeCorte.SaveAs(caminho);
        }

        /// <summary>
        /// Abre um documento de corte salvo e o torna o <c>_documentoDeCorte</c>. Devolve o número de páginas.
        /// </summary>
        public int AbrirDocumentoDeCorte(string caminho)
        {
            if (!File.Exists(caminho))
                throw new InvalidOperationException("O documento de corte salvo não foi encontrado:\n" + caminho);

            // If the same file is already the cutting document, it is returned without opening or
            // looking it up again.
            if (PaginasDoDocumentoDeCorte() > 0 && MesmoArquivo(CaminhoDe(_documentoDeCorte), caminho))
                return _documentoDeCorte.Pages.Count;

            // Já está aberto: reaproveita o aberto.
            var doc = DocumentosAbertos().FirstOrDefault(d => MesmoArquivo(CaminhoDe(d), caminho))
                      ?? _corel.OpenDocument(caminho);
            _documentoDeCorte = doc;
            return doc.Pages.Count;
        }

        /// <summary>
        /// Os nomes das páginas do documento de corte. Sem documento, lista vazia.
        /// </summary>
        public IList<string> NomesDasPaginasDoDocumentoDeCorte()
        {
            var nomes = new List<string>();
            if (PaginasDoDocumentoDeCorte() == 0) return nomes;
            foreach (Page p in _documentoDeCorte.Pages)
            {
                string nome = "";
                try { nome = p.Name ?? ""; } catch { }
                nomes.Add(nome);
            }
            return nomes;
        }

        /// <summary>
        /// Os documentos abertos do Corel, copiados numa lista. Uma falha ao listar não passa daqui.
        /// </summary>
        private IEnumerable<Document> DocumentosAbertos()
        {
            var abertos = new List<Document>();
            try { foreach (Document doc in _corel.Documents) abertos.Add(doc); }
            catch { }
            return abertos;
        }

        private static string CaminhoDe(Document doc)
        {
            try { return doc.FullFileName ?? ""; } catch { return ""; }
        }

        private static bool MesmoArquivo(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            try
            {
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Traz a página do documento de corte para a revisão na tela.</summary>
        public void AtivarPaginaDoDocumentoDeCorte(int indice)
        {
            if (PaginasDoDocumentoDeCorte() == 0)
                throw new InvalidOperationException("O documento de corte não está mais aberto - gere de novo.");
            _documentoDeCorte.Activate();
            // indice is 0-based on the caller's side, so it goes from 0 to Pages.Count - 1.
            Page pagina = _documentoDeCorte.Pages[indice + 1]; // Item do Corel é baseado em 1
            pagina.Activate();
            try { _documentoDeCorte.ClearSelection(); } catch { }
        }

        #endregion

        #region PDF do relatório - o PublishToPDF do próprio Corel

        /// <summary>
        /// Publica o relatório num PDF do próprio Corel (<c>PublishToPDF</c>): uma página A4 retrato
        /// por item de <paramref name="paginas"/>, com as linhas num quadro de texto em Consolas 8 e o
        /// número da página no rodapé. O documento usado para isso é fechado sem salvar.
        /// </summary>
        public void PublicarRelatorioPdf(IList<List<string>> paginas, string caminhoPdf)
        {
            if (paginas == null || paginas.Count == 0)
                throw new ArgumentException("Relatório vazio.", nameof(paginas));

            var pasta = Path.GetDirectoryName(caminhoPdf);
            if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
            // The old PDF is deleted first, so the existence check at the end only passes if
            // PublishToPDF actually wrote a file.
            if (File.Exists(caminhoPdf)) File.Delete(caminhoPdf); // apaga o PDF anterior

            var doc = _corel.CreateDocument();
            try
            {
                doc.Unit = cdrUnit.cdrMillimeter;
                try { doc.DrawingOriginX = 0; doc.DrawingOriginY = 0; } catch { }

                for (int i = 0; i < paginas.Count; i++)
                {
                    // The new document already has page 1, so only the pages after it are added.
                    Page pagina = i == 0 ? doc.Pages[1] : doc.AddPages(1);
                    pagina.Activate();
                    pagina.SetSize(210, 297);

                    Layer camada = pagina.ActiveLayer;
                    // CorelDRAW uses \r as the paragraph break. An empty page gets a space because
                    // an empty text may not create the frame.
                    string texto = string.Join("\r", paginas[i]);
                    if (texto.Length == 0) texto = " ";

                    // A página é um quadro de texto parágrafo, com margens de 10 mm.
                    const double margem = 10; // mm
                    camada.CreateParagraphText(
                        margem, 297 - margem, 210 - margem, 12,
                        texto,
                        cdrTextLanguage.cdrLanguageNone, cdrTextCharSet.cdrCharSetMixed,
                        "Consolas", 8,
                        cdrTriState.cdrUndefined, cdrTriState.cdrUndefined,
                        cdrFontLine.cdrMixedFontLine, cdrAlignment.cdrMixedAlignment);

                    // Número da página - pequeno, no rodapé.
                    camada.CreateArtisticText(
                        margem, 6,
                        $"Página {i + 1} de {paginas.Count}",
                        cdrTextLanguage.cdrLanguageNone, cdrTextCharSet.cdrCharSetMixed,
                        "Consolas", 7);
                }

                doc.Pages[1].Activate();
                doc.PublishToPDF(caminhoPdf);
            }
            finally
            {
                // Sempre fechado, sem salvar.
                try { doc.Dirty = false; doc.Close(); } catch { }
            }

            if (!File.Exists(caminhoPdf))
                throw new InvalidOperationException("O CorelDRAW não gerou o PDF:\n" + caminhoPdf);
        }

        #endregion

        #region Extração de peças para o encaixe

        /// <summary>
        /// Contornos das formas selecionadas no documento ativo (com a <c>ExtracaoDePecaService</c>
        /// do BrineZo).
        /// </summary>
        public ResultadoExtracao ExtrairSelecao(double toleranciaSimplificacaoMm)
        {
            if (_corel.Documents.Count == 0 || _corel.ActiveDocument == null)
            {
                var vazio = new ResultadoExtracao();
                vazio.Avisos.Add("Nenhum documento aberto no CorelDRAW.");
                return vazio;
            }
            return new ExtracaoDePecaService().ExtrairPecas(_corel.ActiveSelectionRange, toleranciaSimplificacaoMm);
        }

        /// <summary>
        /// Reposiciona as peças conforme o encaixe (com o <c>AplicadorDeNestingCorel</c> do BrineZo),
        /// dentro de um grupo de comandos: um desfazer volta tudo.
        /// </summary>
        public ResultadoAplicacao Aplicar(IReadOnlyList<PosicionamentoDePeca> posicionamentos, RetanguloChapa faixa)
        {
            var doc = _corel.ActiveDocument;
            doc?.BeginCommandGroup("Aplicar encaixe");
            try
            {
                return new AplicadorDeNestingCorel().Aplicar(posicionamentos, faixa);
            }
            finally { doc?.EndCommandGroup(); }
        }

        /// <summary>
        /// Extrai do documento ativo, pelo nome de cada peça, as peças para o encaixe
        /// (com a <c>ExtracaoDePecaService</c> do BrineZo).
        /// </summary>
        public Dictionary<string, PecaParaEncaixe> ExtrairPecasPorNome(
            IEnumerable<string> nomesDasPecas,
            double toleranciaSimplificacaoMm,
            List<string> avisos)
        {
            var pecasPorNome = new Dictionary<string, PecaParaEncaixe>(StringComparer.OrdinalIgnoreCase);
            if (_corel.Documents.Count == 0 || _corel.ActiveDocument == null)
            {
                avisos?.Add("Nenhum documento aberto no CorelDRAW.");
                return pecasPorNome;
            }
            var doc = _corel.ActiveDocument;

            // O documento ativo fica guardado como o documento do modelo.
            _documentoDoModelo = doc;

            var lista = nomesDasPecas.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase);
            var extrator = new ExtracaoDePecaService();

            foreach (var nome in lista)
            {
                try
                {
                    var grupo = AcharGrupoDaPeca(doc, nome);
                    if (grupo == null)
                    {
                        avisos?.Add($"'{nome}': grupo da peça não encontrado no desenho.");
                        continue;
                    }

                    var sr = _corel.CreateShapeRange();
                    sr.Add(grupo);
                    var resultado = extrator.ExtrairPecas(sr, toleranciaSimplificacaoMm);
                    if (avisos != null) avisos.AddRange(resultado.Avisos);

                    if (resultado.Pecas.Count > 0)
                        pecasPorNome[nome] = resultado.Pecas[0];
                }
                catch (Exception ex)
                {
                    avisos?.Add($"'{nome}': erro ao ler a peça ({ex.Message}).");
                }
            }

            return pecasPorNome;
        }

        /// <summary>O primeiro grupo com o nome da peça, em qualquer página do documento.</summary>
        private static Shape AcharGrupoDaPeca(Document doc, string nome)
        {
            foreach (Page pagina in doc.Pages)
            {
                // FindShapes by name, recursive. Only groups count, so a loose shape with the same
                // name is ignored.
                ShapeRange encontrados = pagina.FindShapes(nome, cdrShapeType.cdrNoShape, true);
                foreach (Shape s in encontrados)
                    if (s.Type == cdrShapeType.cdrGroupShape) return s;
            }
            return null;
        }

        #endregion

        #region Criação do documento de corte

        /// <summary>Cria o documento que será entregue para o corte e devolve o resultado.</summary>
        public ResultadoAplicacao CriarDocumentoDeCorte(IList<PaginaDeCorte> paginas, RegistroDeDiagnostico registro = null)
        {
            // Throws before it creates anything when the license is not active.
            GerenciadorDeLicenca.Exigir("Modelagem");
            var resultado = new ResultadoAplicacao();
            if (paginas == null || paginas.Count == 0) return resultado;

            // Cada etapa vai para o registro de diagnóstico.
            var log = registro;
            bool otimizacaoAntes = _corel.Optimization;
            bool eventosAntes = _corel.EventsEnabled;
            log?.Linha($"Corel {Versao()} · documentos abertos {_corel.Documents.Count} · otimização {otimizacaoAntes} · eventos {eventosAntes}");
            log?.Memoria("antes de criar o documento");
            log?.Linha("CreateDocument...");
            Document novo = _corel.CreateDocument();
            log?.Linha("CreateDocument ok");
            // Stored before building, so even if the build fails halfway, the partial document
            // stays as _documentoDeCorte and open for review.
            _documentoDeCorte = novo;
            novo.Unit = cdrUnit.cdrInch;
            // Origin at zero so that the page coordinates match the positions in inches used by
            // the copies and by the band.
            try { novo.DrawingOriginX = 0; novo.DrawingOriginY = 0; } catch { }

            try
            {
                // Otimização ligada e eventos desligados durante a montagem; restaurados no fim.
                _corel.Optimization = true;
                // Turned off while building to speed up thousands of operations. The finally block
                // always puts back the earlier values, even on an exception.
                _corel.EventsEnabled = false;
                novo.BeginCommandGroup("Documento de corte do mapa");
                log?.Linha("BeginCommandGroup ok, otimização ligada");

                for (int p = 0; p < paginas.Count; p++)
                {
                    PaginaDeCorte pagina = paginas[p];
                    log?.Linha($"página {p + 1}/{paginas.Count} '{pagina.Nome}': {pagina.Copias.Count} cópias, {pagina.LarguraMm:0.0} × {pagina.ComprimentoMm:0.0} mm");
                    Page page = p == 0 ? novo.Pages[1] : novo.AddPages(1);
                    page.Activate();
                    try { page.Name = pagina.Nome; } catch { }

                    // The page size comes from millimetres, because the document is in inches.
                    double largPol = pagina.LarguraMm / PolegadasParaMm;
                    double altPol = pagina.ComprimentoMm / PolegadasParaMm;

                    try { page.SetSize(largPol, altPol); }
                    catch (Exception exTamanho)
                    {
                        resultado.Erros.Add($"Página '{pagina.Nome}': tamanho não aplicado ({exTamanho.Message}).");
                    }

                    Layer camada = page.ActiveLayer;
                    var coladas = new Dictionary<PecaParaEncaixe, Shape>();
                    var espelhadas = new Dictionary<PecaParaEncaixe, Shape>();
                    var moldesQueFalharam = new Dictionary<PecaParaEncaixe, string>();
                    var fichas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    int n = 0;
                    foreach (CopiaPosicionada copia in pagina.Copias)
                    {
                        n++;
                        log?.Linha($"  cópia {n}/{pagina.Copias.Count} '{copia.Mestre?.NomeParaLog}'{(copia.Espelhada ? " E" : "")} " +
                                   $"ang {copia.AnguloGraus:0.##} dx {copia.DeltaXMm:0.0} dy {copia.DeltaYMm:0.0}");
                        try
                        {
                            Shape molde = ObterMolde(copia.Mestre, copia.Espelhada, camada, coladas, espelhadas, moldesQueFalharam, fichas, log);
                            // Each copy is a duplicate of the mold, and the mold itself is never
                            // transformed. Molds are deleted after the loop.
                            Shape colado = molde.Duplicate(0, 0);
                            AplicadorDeNestingCorel.AplicarTransformacao(colado, copia.AnguloGraus, copia.DeltaXMm, copia.DeltaYMm);
                            resultado.Aplicadas++;
                        }
                        catch (Exception ex)
                        {
                            log?.Erro($"cópia {n} '{copia.Mestre?.NomeParaLog}'", ex);
                            // At most 30 copy errors are kept, so a master that fails many times
                            // does not flood the result. Page errors are added without this limit.
                            if (resultado.Erros.Count < 30)
                                resultado.Erros.Add($"'{copia.Mestre?.NomeParaLog}': {ex.Message}");
                        }
                        // Marco de memória a cada 100 cópias.
                        if (log != null && n % 100 == 0) log.Memoria($"página {p + 1}, {n} cópias");
                    }
                    log?.Memoria($"página {p + 1}: cópias feitas ({resultado.Aplicadas} no total)");

                    log?.Linha($"apagando {coladas.Count + espelhadas.Count} molde(s)");
                    // Originals and mirrors are only templates. Deleting them leaves only the
                    // positioned copies on the page.
                    foreach (Shape molde in coladas.Values.Concat(espelhadas.Values))
                    {
                        // Originais e espelhados: na página ficam só as cópias.
                        try { molde.Delete(); } catch (Exception ex) { log?.Erro("apagar molde", ex); }
                    }

                    // Contorno do material: retângulo cinza, sem preenchimento, na borda da página e no
                    // fundo da camada. Traço de 0,3 mm.
                    log?.Linha("contorno da faixa...");
                    // 0.3 mm written in inches, because the document unit is inches.
                    const double LarguraDaLinhaDaFaixa = 0.3 / 25.4;
                    try
                    {
                        Shape faixa = camada.CreateRectangle(0, 0, largPol, altPol, 0, 0, 0, 0);
                        faixa.Name = NomeDaFaixa;
                        faixa.Fill.ApplyNoFill();
                        faixa.Outline.Color.RGBAssign(128, 128, 128);
                        faixa.Outline.Width = LarguraDaLinhaDaFaixa;
                        // To the back, so the band does not cover the pieces when they are viewed
                        // or selected.
                        faixa.OrderToBack();
                    }
                    catch (Exception exFaixa)
                    {
                        resultado.Erros.Add($"Página '{pagina.Nome}': contorno da faixa não desenhado ({exFaixa.Message}).");
                    }

                    // Runs after the copies because it needs the tags that ObterMolde collected
                    // for this page.
                    CriarCamadaDeFichas(page, fichas, resultado, log);
                }

                log?.Linha("ativando a página 1");
                novo.Pages[1].Activate();
            }
            catch (Exception exGeral)
            {
                log?.Erro("montagem do documento de corte", exGeral);
                throw;
            }
            finally
            {
                log?.Linha("EndCommandGroup...");
                // Closes the command group even after an error, so CorelDRAW does not stay with an
                // open undo group.
                try { novo.EndCommandGroup(); }
                catch (Exception ex) { log?.Erro("EndCommandGroup", ex); }
                log?.Linha("restaurando eventos/otimização...");
                _corel.EventsEnabled = eventosAntes;
                _corel.Optimization = otimizacaoAntes;
                log?.Linha("Refresh...");
                try { _corel.Refresh(); } catch (Exception ex) { log?.Erro("Refresh", ex); }
                log?.Memoria("documento de corte terminado");
            }

            // O documento não é fechado - fica aberto para revisão.
            return resultado;
        }

        private string Versao()
        {
            try { return _corel.Version; } catch { return "?"; }
        }

        /// <summary>
        /// O molde da peça na página: copiado uma única vez por mestre (pelas curvas ou, se falhar, pela
        /// área de transferência) e posto na posição do desenho. O espelhado também é feito uma vez por
        /// mestre, a partir do molde.
        /// </summary>
        private Shape ObterMolde(PecaParaEncaixe mestre, bool espelhada, Layer camada,
                                 Dictionary<PecaParaEncaixe, Shape> moldes,
                                 Dictionary<PecaParaEncaixe, Shape> moldesEspelhados,
                                 Dictionary<PecaParaEncaixe, string> moldesQueFalharam,
                                 Dictionary<string, string> fichasDaPagina,
                                 RegistroDeDiagnostico log = null)
        {
            // Molde que já falhou nesta página: as cópias restantes falham com o mesmo motivo, sem nova tentativa.
            if (moldesQueFalharam.TryGetValue(mestre, out var falha))
                throw new InvalidOperationException(falha);

            if (!moldes.TryGetValue(mestre, out var molde))
            {
                // O molde sai do grupo original da peça no desenho.
                Shape original = mestre.GrupoOriginal;
                log?.Linha($"  molde '{mestre.NomeParaLog}': {DescreverForma(original)}");
                try
                {
                    Shape apoiado;
                    try
                    {
                        molde = CopiarPorCurvas(original, mestre.ContornoOriginal, camada, fichasDaPagina, out apoiado, log);
                    }
                    catch (Exception exCurvas)
                    {
                        // Sem a cópia pelas curvas, cai na área de transferência.
                        log?.Erro("reconstruir pelas curvas - tentando pela área de transferência", exCurvas);
                        molde = ColarNaCamada(original, camada, log);
                        apoiado = null;
                    }
                    log?.Linha($"  molde pronto: {DescreverForma(molde)}");

                    // O molde vai para a posição do desenho: pelo contorno copiado, quando houver,
                    // senão pelo grupo inteiro.
                    var origemDoArquivo = apoiado != null ? mestre.ContornoOriginal : original;
                    var referencia = apoiado ?? molde;
                    // The shift is taken between matching shapes: the copied outline against the
                    // drawing's outline, or on the clipboard path, the pasted group against the
                    // original group. Moving the whole mold by that difference puts it at the
                    // drawing coordinates that AplicarTransformacao expects as its starting point.
                    molde.Move(
                        origemDoArquivo.PositionX - referencia.PositionX,
                        origemDoArquivo.PositionY - referencia.PositionY);
                    moldes[mestre] = molde;
                }
                catch (Exception ex)
                {
                    // The reason is stored so that later copies of the same master on this page
                    // fail at once with the same message, without retrying the copy or the
                    // clipboard.
                    var motivo = $"não foi possível levar a peça para o documento de corte ({ex.Message})";
                    moldesQueFalharam[mestre] = motivo;
                    throw new InvalidOperationException(motivo, ex);
                }
            }

            if (!espelhada) return molde;

            // Uma vez por mestre: o espelho sai do molde, não de uma cópia já transformada.
            if (!moldesEspelhados.TryGetValue(mestre, out var copiaEspelhada))
            {
                // The mirror is duplicated from the untouched mold, so each mirrored copy starts
                // from the drawing position and not from an already rotated or moved copy; it is
                // made once per master and page and reused.
                copiaEspelhada = molde.Duplicate(0, 0);
                double centroAntes = molde.CenterX;
                copiaEspelhada.Flip(cdrFlipAxes.cdrFlipHorizontal);
                // The flip keeps the width but moves the shape's centre, so this shift puts the
                // mirrored centre at -centroAntes. Example: with the mold centred at X = 3 in and
                // the flipped copy still centred at 3 in, the move is -3 - 3 = -6, leaving the
                // mirror centred at -3 in, reflected across X = 0.
                copiaEspelhada.Move(-centroAntes - copiaEspelhada.CenterX, 0);
                moldesEspelhados[mestre] = copiaEspelhada;
            }
            return copiaEspelhada;
        }

        /// <summary>
        /// Copia o grupo curva a curva para a camada: cada forma simples vira uma curva nova, sem
        /// preenchimento, com traço fino na cor original; os textos artísticos são recriados; as fichas
        /// (<c>Tag_*</c>) não entram no grupo e vão para <paramref name="fichasDaPagina"/>.
        /// <paramref name="referenciaNova"/> é a cópia do contorno da peça.
        /// </summary>
        private Shape CopiarPorCurvas(Shape original, Shape contornoOriginal,
                                      Layer camada, Dictionary<string, string> fichasDaPagina,
                                      out Shape referenciaNova, RegistroDeDiagnostico log)
        {
            referenciaNova = null;
            var curvasDaPeca = new List<Shape>();
            if (original.Type == cdrShapeType.cdrGroupShape)
            {
                foreach (Shape s in ((IVGShapes)original.Shapes).FindShapes(null, cdrShapeType.cdrNoShape, true))
                    if (s.Type != cdrShapeType.cdrGroupShape) curvasDaPeca.Add(s);
            }
            else
                curvasDaPeca.Add(original);

            // O contorno da peça é reconhecido pelo StaticID.
            int contornoId = -1;
            try { if (contornoOriginal != null) contornoId = contornoOriginal.StaticID; } catch { }

            var curvasCopiadas = new List<Shape>();
            var textosParaRecriar = new List<Shape>();
            var fichas = new List<Shape>();
            int ignoradas = 0;
            foreach (Shape s in curvasDaPeca)
            {
                string nome = "";
                try { nome = s.Name ?? ""; } catch { }
                // Fichas do desenho (Tag_*): ficam fora do grupo colado e vão para a camada de fichas.
                if (s.Type == cdrShapeType.cdrTextShape && nome.StartsWith("Tag_", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Tags are kept by name per page. A repeated Tag_ name, whether from the
                        // same piece or from another master, keeps only the last text.
                        if (fichasDaPagina != null) { fichasDaPagina[nome] = s.Text.Story.Text; fichas.Add(s); }
                    }
                    catch { }
                    continue;
                }
                // Texto artístico: recriado depois, relativo ao contorno copiado.
                if (s.Type == cdrShapeType.cdrTextShape)
                {
                    textosParaRecriar.Add(s);
                    continue;
                }
                Curve curva = null;
                try { curva = s.Type == cdrShapeType.cdrCurveShape ? s.Curve : s.DisplayCurve; }
                catch { }
                if (curva == null) { ignoradas++; continue; }

                // The new curve is built from the geometry only, so fill, outline and name are set
                // by hand below. Each of those steps can fail without dropping the curve.
                Shape copiada = camada.CreateCurve(curva);
                try { copiada.Name = nome; } catch { }
                try { copiada.Fill.ApplyNoFill(); } catch { }
                // Traço com a largura fixa e a cor do contorno original (ou do preenchimento sólido).
                try
                {
                    copiada.Outline.Width = LarguraDoTracoPol;
                    if (s.Outline.Type != cdrOutlineType.cdrNoOutline)
                        copiada.Outline.Color.CopyAssign(s.Outline.Color);
                    else if (s.Fill.Type == cdrFillType.cdrUniformFill)
                        copiada.Outline.Color.CopyAssign(s.Fill.UniformColor);
                }
                catch { }
                curvasCopiadas.Add(copiada);
                try { if (contornoId >= 0 && s.StaticID == contornoId) referenciaNova = copiada; }
                catch { }
            }

            if (curvasCopiadas.Count == 0)
                throw new InvalidOperationException("a peça não tem curvas para copiar");
            // Without the copied outline, neither the mold position nor the texts can be placed,
            // so this is thrown as an exception, and ObterMolde then falls back to the clipboard.
            if (referenciaNova == null)
            {
                foreach (Shape c in curvasCopiadas) { try { c.Delete(); } catch { } }
                throw new InvalidOperationException("o contorno da peça não foi encontrado dentro do grupo");
            }

            // Segunda passada: os textos artísticos, posicionados pelo contorno copiado.
            int textosRecriados = 0;
            foreach (var txt in textosParaRecriar)
            {
                try
                {
                    curvasCopiadas.Add(RecriarTexto(txt, contornoOriginal, referenciaNova, camada));
                    textosRecriados++;
                }
                catch (Exception ex)
                {
                    ignoradas++;
                    log?.Erro("recriar o texto '" + NomeSeguro(txt) + "'", ex);
                }
            }

            Shape molde;
            // A single curve is used directly, because grouping only makes sense for two or more
            // shapes.
            if (curvasCopiadas.Count == 1) molde = curvasCopiadas[0];
            else
            {
                ShapeRange todas = _corel.CreateShapeRange();
                foreach (Shape c in curvasCopiadas) todas.Add(c);
                molde = todas.Group();
            }

            // O molde leva o nome do grupo original.
            try { molde.Name = original.Name; } catch { }
            log?.Linha($"    reconstruída pelas curvas: {curvasCopiadas.Count - textosRecriados} curva(s), {textosRecriados} texto(s) recriado(s), " +
                       $"{ignoradas} ignorada(s), ficha {(fichasDaPagina != null && fichas.Count > 0 ? "guardada" : "não encontrada")}");
            return molde;
        }

        /// <summary>
        /// Recria numa camada um texto artístico do molde: mesmo texto, fonte, tamanho, ângulo e cores;
        /// posição e escala relativas ao contorno copiado.
        /// </summary>
        private static Shape RecriarTexto(Shape s, Shape contornoOriginal, Shape contornoNovo, Layer camada)
        {
            string texto = s.Text.Story.Text;
            string fonte = "Arial";
            float tamanho = 12f;
            try { fonte = s.Text.Story.Font; } catch { }
            try { tamanho = s.Text.Story.Size; } catch { }

            double fator = 1;
            try
            {
                // The scale factor is the width of the new outline over the width of the original.
                // When the original width is about zero, the factor stays 1 so there is no
                // division by zero.
                if (contornoOriginal.SizeWidth > 1e-9) fator = contornoNovo.SizeWidth / contornoOriginal.SizeWidth;
            }
            catch { }

            Shape novo = camada.CreateArtisticText(
                0, 0, texto,
                cdrTextLanguage.cdrLanguageNone, cdrTextCharSet.cdrCharSetMixed,
                fonte, tamanho,
                cdrTriState.cdrUndefined, cdrTriState.cdrUndefined,
                cdrFontLine.cdrMixedFontLine, cdrAlignment.cdrMixedAlignment);

            // Ângulo antes de medir/posicionar: a caixa do texto muda com a rotação.
            try
            {
                double angulo = s.RotationAngle;
                if (Math.Abs(angulo) > 0.01) novo.Rotate(angulo);
            }
            catch { }
            try { novo.SetSize(s.SizeWidth * fator, s.SizeHeight * fator); }
            catch { }

            // Position relative to the outline. Example: with the original outline at LeftX 2, the
            // text at 2.5, the new outline at 10 and a factor of 1, the text goes to 10.5.
            double deslocValor = contornoNovo.LeftX + (s.LeftX - contornoOriginal.LeftX) * fator;
            double deslocLiso = contornoNovo.BottomY + (s.BottomY - contornoOriginal.BottomY) * fator;
            novo.Move(deslocValor - novo.LeftX, deslocLiso - novo.BottomY);

            try
            {
                if (s.Fill.Type == cdrFillType.cdrUniformFill) novo.Fill.ApplyUniformFill(s.Fill.UniformColor);
                else novo.Fill.ApplyNoFill();
            }
            catch { }
            try
            {
                if (s.Outline.Type == cdrOutlineType.cdrNoOutline)
                {
                    novo.Outline.SetNoOutline();
                }
                else
                {
                    // The outline width scales by the same factor as the size, so the line keeps
                    // its proportion to the text.
                    novo.Outline.Width = s.Outline.Width * fator;
                    novo.Outline.Color.CopyAssign(s.Outline.Color);
                }
            }
            catch { }
            try { novo.Name = s.Name; } catch { }
            return novo;
        }

        private static string NomeSeguro(Shape s)
        {
            try { return s.Name; }
            catch { return "?"; }
        }

        /// <summary>Cria na página a camada oculta e não imprimível com as fichas das peças.</summary>
        private static void CriarCamadaDeFichas(Page page, Dictionary<string, string> fichas,
                                                ResultadoAplicacao resultado, RegistroDeDiagnostico log)
        {
            // Without tags, the layer is not created.
            if (fichas == null || fichas.Count == 0) return;
            try
            {
                Layer camada = page.CreateLayer(NomeDaCamadaDeFichas);
                foreach (var ficha in fichas)
                {
                    // The text is created at the origin at 3 pt. The position does not matter
                    // because the layer is hidden and not printed, and the tag is looked up by
                    // name.
                    Shape txt = camada.CreateArtisticText(0, 0, ficha.Value ?? "", cdrTextLanguage.cdrLanguageNone,
                        cdrTextCharSet.cdrCharSetMixed, "Arial", 3f);
                    txt.Name = ficha.Key;
                }
                // Fora da tela e fora da impressão.
                camada.Visible = false;
                camada.Printable = false;
                log?.Linha($"camada '{NomeDaCamadaDeFichas}' (oculta) com {fichas.Count} ficha(s)");
            }
            catch (Exception ex)
            {
                log?.Erro("criar a camada de fichas", ex);
                resultado.Erros.Add($"Página '{page.Name}': fichas das peças não copiadas - a cor por classe da exportação pode não sair ({ex.Message}).");
            }
        }

        /// <summary>
        /// Último recurso: Copy + Paste pela área de transferência, até 4 tentativas. Usado só quando
        /// CopiarPorCurvas lança exceção.
        /// </summary>
        private Shape ColarNaCamada(Shape original, Layer camada, RegistroDeDiagnostico log = null)
        {
            Exception ultimo = null;
            for (int tentativa = 1; tentativa <= 4; tentativa++)
            {
                try
                {
                    int antes = camada.Shapes.Count;
                    log?.Linha($"    tentativa {tentativa}: Copy (formas na camada antes: {antes})");
                    original.Copy();
                    log?.Linha($"    tentativa {tentativa}: Paste");
                    camada.Paste();
                    log?.Linha($"    colado: formas na camada {camada.Shapes.Count}, selecionadas {_corel.ActiveDocument?.SelectionRange?.Count}");
                    var documento = _corel.ActiveDocument;
                    ShapeRange depois = documento != null ? documento.SelectionRange : null;
                    // After Paste, the selection normally holds the pasted shape. If the selection
                    // cannot be used, the code falls back to the first shape of the layer, but
                    // only when the layer count went up.
                    if (depois != null && depois.Count == 1) return depois[1];
                    if (camada.Shapes.Count > antes) return camada.Shapes[1];
                    throw new InvalidOperationException("nada foi colado no documento de corte");
                }
                catch (Exception ex)
                {
                    ultimo = ex;
                    log?.Erro($"colar (tentativa {tentativa})", ex);
                    // Pausa progressiva: 150, 300, 450, 600 ms.
                    System.Threading.Thread.Sleep(150 * tentativa);
                }
            }
            throw new InvalidOperationException(
                "não foi possível copiar a peça para o documento de corte (" + ultimo?.Message + ")", ultimo);
        }

        /// <summary>Tipo, nome, tamanho e conteúdo da forma - vai no log de cada colagem.</summary>
        private static string DescreverForma(Shape forma)
        {
            if (forma == null) return "(nula)";
            var partes = new List<string>();
            try { partes.Add($"tipo {forma.Type}"); } catch { }
            try { partes.Add("nome '" + forma.Name + "'"); } catch { }
            try { partes.Add($"{forma.SizeWidth * PolegadasParaMm:0.0} × {forma.SizeHeight * PolegadasParaMm:0.0} mm"); } catch { }
            try
            {
                if (forma.Type == cdrShapeType.cdrGroupShape)
                    partes.Add($"formas no grupo {((IVGShapes)forma.Shapes).FindShapes(null, cdrShapeType.cdrNoShape, true).Count} (todos os níveis)");
            }
            catch { }
            try
            {
                // Non-group shapes have no Shapes collection. The exception is caught and the text
                // count is simply left out.
                partes.Add($"texto(s) {((IVGShapes)forma.Shapes).FindShapes(null, cdrShapeType.cdrTextShape, true).Count}");
            }
            catch { }
            return string.Join(" · ", partes);
        }

        #endregion
    }
}
