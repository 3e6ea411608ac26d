// Stand-in for the host's (CorelDRAW's) interop assembly Corel.Interop.VGCore: not the real
// assembly. Files of the in-memory drawing, in the stand-in's own formats: SaveAs/OpenDocument
// (and the undo states) use an XML listing of the drawing; ExportEx's filter writes on Finish a
// text listing of the exported shapes' outlines (millimetres); PublishToPDF writes a text listing
// of the pages. None of them is a CorelDRAW, DXF, PLT or PDF file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Corel.Interop.VGCore
{
    internal static class ArquivosDoSubstituto
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static string N(double v) => v.ToString("R", Inv);
        private static double D(XElement e, string nome) => double.Parse((string)e.Attribute(nome), Inv);

        internal static string TextoDaCor(ColorClass c) =>
            c == null ? "" : c.Modelo == cdrColorType.cdrColorCMYK ? $"CMYK {c.C},{c.M},{c.Y},{c.K}" : $"RGB {c.R},{c.G},{c.B}";

        internal static ColorClass CorDoTexto(ApplicationClass app, string texto)
        {
            if (string.IsNullOrEmpty(texto)) return null;
            var partes = texto.Split(' ');
            var v = partes[1].Split(',').Select(s => int.Parse(s, Inv)).ToArray();
            var c = new ColorClass(app);
            if (partes[0] == "RGB") c.RGBAssign(v[0], v[1], v[2]); else c.CMYKAssign(v[0], v[1], v[2], v[3]);
            return c;
        }

        internal static string Escrever(DocumentClass doc)
        {
            var raiz = new XElement("documento",
                new XAttribute("unidade", doc.Unit.ToString()),
                new XAttribute("paginaAtiva", doc.Paginas.IndexOf(doc.PaginaAtiva)),
                doc.Paginas.Select(p => new XElement("pagina",
                    new XAttribute("nome", p.Name), new XAttribute("largura", N(p.Largura)), new XAttribute("altura", N(p.Altura)),
                    p.Camadas.Select(c => new XElement("camada",
                        new XAttribute("nome", c.Nome ?? ""), new XAttribute("visivel", c.Visivel), new XAttribute("imprimivel", c.Printable),
                        new XAttribute("ativa", p.CamadaAtiva == c),
                        c.Formas.Select(Forma))))));
            return raiz.ToString();
        }

        private static XElement Forma(ShapeClass f)
        {
            var e = new XElement("forma",
                new XAttribute("tipo", f.Tipo.ToString()), new XAttribute("nome", f.Nome), new XAttribute("id", f.Id),
                new XAttribute("rotacao", N(f.Rotacao)),
                new XElement("preenchimento", new XAttribute("tipo", f.Preenchimento.Tipo.ToString()), new XAttribute("cor", TextoDaCor(f.Preenchimento.Cor))),
                new XElement("contorno", new XAttribute("tipo", f.Contorno.Tipo.ToString()), new XAttribute("largura", N(f.Contorno.LarguraMm)), new XAttribute("cor", TextoDaCor(f.Contorno.Cor))));
            if (f.Texto != null)
                e.Add(new XElement("texto", new XAttribute("tipo", f.Texto.Tipo.ToString()), new XAttribute("fonte", f.Texto.Fonte ?? ""),
                    new XAttribute("tamanho", N(f.Texto.Tamanho)), f.Texto.Conteudo));
            if (f.Geometria != null)
                e.Add(new XElement("curva", f.Geometria.Subs.Select(s => new XElement("sub", new XAttribute("fechado", s.Fechado),
                    s.Nos.Select(n => new XElement("no", new XAttribute("x", N(n.P.X)), new XAttribute("y", N(n.P.Y)), new XAttribute("tipo", n.Tipo.ToString()))),
                    s.Segs.Select(g => new XElement("seg", new XAttribute("curvo", g.Curvo),
                        new XAttribute("c1x", N(g.C1.X)), new XAttribute("c1y", N(g.C1.Y)), new XAttribute("c2x", N(g.C2.X)), new XAttribute("c2y", N(g.C2.Y))))))));
            if (f.Filhos != null) e.Add(new XElement("filhos", f.Filhos.Select(Forma)));
            return e;
        }

        internal static void Ler(DocumentClass doc, string caminho)
        {
            Restaurar(doc, File.ReadAllText(caminho));
            doc.Caminho = Path.GetFullPath(caminho);
            doc.Dirty = false;
        }

        internal static void Restaurar(DocumentClass doc, string xml)
        {
            var raiz = XElement.Parse(xml);
            doc.Unit = (cdrUnit)Enum.Parse(typeof(cdrUnit), (string)raiz.Attribute("unidade"));
            doc.Paginas.Clear();
            doc.Selecionadas.Clear();
            foreach (var ep in raiz.Elements("pagina"))
            {
                var p = new PageClass(doc) { Largura = D(ep, "largura"), Altura = D(ep, "altura") };
                p.Name = (string)ep.Attribute("nome");
                doc.Paginas.Add(p);
                foreach (var ec in ep.Elements("camada"))
                {
                    var c = new LayerClass(p) { Nome = (string)ec.Attribute("nome"), Visivel = (bool)ec.Attribute("visivel") };
                    c.Printable = (bool)ec.Attribute("imprimivel");
                    p.Camadas.Add(c);
                    if ((bool)ec.Attribute("ativa")) p.CamadaAtiva = c;
                    foreach (var ef in ec.Elements("forma"))
                    {
                        var f = LerForma(doc, ef, c);
                        c.Formas.Add(f);
                    }
                }
                p.CamadaAtiva = p.CamadaAtiva ?? p.Camadas.FirstOrDefault() ?? p.NovaCamada("Layer 1");
            }
            if (doc.Paginas.Count == 0) doc.NovaPagina();
            int ativa = (int?)raiz.Attribute("paginaAtiva") ?? 0;
            doc.PaginaAtiva = doc.Paginas[Math.Max(0, Math.Min(ativa, doc.Paginas.Count - 1))];
            doc.ProximoId = doc.Paginas.SelectMany(p => p.TodasAsFormas(true)).Select(f => f.Id).DefaultIfEmpty(0).Max() + 1;
        }

        private static ShapeClass LerForma(DocumentClass doc, XElement ef, LayerClass camada)
        {
            var f = new ShapeClass(doc, (cdrShapeType)Enum.Parse(typeof(cdrShapeType), (string)ef.Attribute("tipo")))
            {
                Nome = (string)ef.Attribute("nome"),
                Id = (int)ef.Attribute("id"),
                Rotacao = D(ef, "rotacao"),
                Camada = camada,
            };
            var pr = ef.Element("preenchimento");
            f.Preenchimento.Tipo = (cdrFillType)Enum.Parse(typeof(cdrFillType), (string)pr.Attribute("tipo"));
            f.Preenchimento.Cor = CorDoTexto(doc.App, (string)pr.Attribute("cor"));
            var co = ef.Element("contorno");
            f.Contorno.Tipo = (cdrOutlineType)Enum.Parse(typeof(cdrOutlineType), (string)co.Attribute("tipo"));
            f.Contorno.LarguraMm = D(co, "largura");
            f.Contorno.Cor = CorDoTexto(doc.App, (string)co.Attribute("cor")) ?? f.Contorno.Cor;
            var et = ef.Element("texto");
            if (et != null)
                f.Texto = new TextClass((cdrTextType)Enum.Parse(typeof(cdrTextType), (string)et.Attribute("tipo")))
                { Conteudo = et.Value, Fonte = (string)et.Attribute("fonte"), Tamanho = (float)D(et, "tamanho") };
            var ec = ef.Element("curva");
            if (ec != null)
            {
                f.Geometria = new CurveClass(doc);
                foreach (var es in ec.Elements("sub"))
                {
                    var s = new SubPathClass(f.Geometria) { Fechado = (bool)es.Attribute("fechado") };
                    foreach (var en in es.Elements("no"))
                        s.Nos.Add(new NodeClass(s, new Pt(D(en, "x"), D(en, "y"))) { Tipo = (cdrNodeType)Enum.Parse(typeof(cdrNodeType), (string)en.Attribute("tipo")) });
                    foreach (var eg in es.Elements("seg"))
                        s.Segs.Add(new SegmentClass(s) { Curvo = (bool)eg.Attribute("curvo"), C1 = new Pt(D(eg, "c1x"), D(eg, "c1y")), C2 = new Pt(D(eg, "c2x"), D(eg, "c2y")) });
                    f.Geometria.Subs.Add(s);
                }
            }
            var filhos = ef.Element("filhos");
            if (filhos != null)
            {
                f.Filhos = new List<ShapeClass>();
                foreach (var ff in filhos.Elements("forma"))
                {
                    var filho = LerForma(doc, ff, camada);
                    filho.Pai = f;
                    f.Filhos.Add(filho);
                }
            }
            return f;
        }

        /// <summary>Listing of the shapes' outlines as polylines in millimetres (text as text unless asked as curves).</summary>
        internal static string Listagem(IEnumerable<ShapeClass> formas, bool textoComoCurvas)
        {
            var sb = new StringBuilder();
            foreach (var f in formas.SelectMany(x => x.ComDescendentes()))
            {
                if (f.Filhos != null) continue;
                sb.AppendLine($"FORMA {f.Tipo} \"{f.Nome}\" contorno {TextoDaCor(f.Contorno.Cor)} largura {N(f.Contorno.LarguraMm)}");
                if (f.Texto != null && !textoComoCurvas)
                {
                    var caixa = f.CaixaMm();
                    sb.AppendLine($"TEXTO {N(caixa.x0)} {N(caixa.y0)} {N(f.Texto.Tamanho)} {f.Texto.Conteudo.Replace("\r", " ").Replace("\n", " ")}");
                    continue;
                }
                if (f.Geometria == null) continue;
                foreach (var s in f.Geometria.Subs)
                {
                    var pts = s.Poligono();
                    sb.AppendLine($"POLILINHA {(s.Fechado ? "fechada" : "aberta")} {pts.Count}");
                    foreach (var p in pts) sb.AppendLine($"{N(p.X)} {N(p.Y)}");
                }
            }
            return sb.ToString();
        }

        internal static void PublicarPdf(DocumentClass doc, string caminho)
        {
            var sb = new StringBuilder();
            sb.AppendLine("% publicação do substituto do Corel (não é PDF)");
            foreach (var p in doc.Paginas)
            {
                sb.AppendLine($"PAGINA {p.Index} \"{p.Name}\" {N(p.Largura)} x {N(p.Altura)} mm");
                sb.Append(Listagem(p.Camadas.Where(c => c.Visivel && c.Printable).SelectMany(c => c.Formas), false));
            }
            File.WriteAllText(caminho, sb.ToString());
        }
    }

    /// <summary>The export filter ExportEx returns: options first, the file is written on Finish.</summary>
    public class ExportFilterClass : ExportFilter
    {
        private readonly DocumentClass _doc;
        private readonly string _arquivo;
        private readonly cdrFilter _filtro;
        private readonly List<ShapeClass> _formas;

        internal ExportFilterClass(DocumentClass doc, string arquivo, cdrFilter filtro, IEnumerable<ShapeClass> formas)
        {
            _doc = doc;
            _arquivo = arquivo;
            _filtro = filtro;
            _formas = formas.ToList();
            TextAsCurves = doc.App.UltimoTextAsCurves;
        }

        public bool TextAsCurves { get; set; }
        public int Version { get; set; } = 12;

        /// <summary>The options dialog: answers what the application was told beforehand.</summary>
        public bool ShowDialog(int hWnd = 0) => _doc.App.ExportDialogAnswer;

        /// <summary>
        /// Finish writes the same listing whatever filter was chosen, and the filter and Version
        /// only show in the first line, whereas in CorelDRAW they decide the format of the exported
        /// file.
        /// </summary>
        public void Finish()
        {
            _doc.App.UltimoTextAsCurves = TextAsCurves;
            File.WriteAllText(_arquivo, $"; exportação do substituto do Corel ({_filtro}, versão {Version}, texto {(TextAsCurves ? "em curvas" : "mantido")})"
                + Environment.NewLine + ArquivosDoSubstituto.Listagem(_formas, TextAsCurves));
        }
    }
}
