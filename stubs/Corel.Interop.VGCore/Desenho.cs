// Stand-in for the host's (CorelDRAW's) interop assembly Corel.Interop.VGCore: not the real
// assembly. The application, documents, pages, layers and selection of an in-memory drawing.
// What needs a person in the host (clicks, the colour dialog, the export options dialog) answers
// from what the caller or a test queued on ApplicationClass beforehand.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public class ApplicationClass : Application
    {
        internal readonly List<DocumentClass> Docs = new List<DocumentClass>();
        internal DocumentClass DocAtivo;
        internal List<ShapeClass> AreaDeTransferencia = new List<ShapeClass>();

        /// <summary>Clicks GetUserClick hands out, in the document's Unit; Esc when empty.</summary>
        public Queue<(double x, double y, int shift)> UserClicks { get; } = new Queue<(double x, double y, int shift)>();
        /// <summary>Colours the colour dialog hands out (a null item is a cancel); cancel when empty.</summary>
        public Queue<Color> ColorDialogAnswers { get; } = new Queue<Color>();
        /// <summary>What the export filter's options dialog answers (true = OK).</summary>
        public bool ExportDialogAnswer { get; set; } = true;
        /// <summary>The export filters remember TextAsCurves between exports, as the host does.</summary>
        internal bool UltimoTextAsCurves = true;

        public ApplicationClass()
        {
            PaletteManager = new PaletteManagerClass(this);
        }

        public Document ActiveDocument => DocAtivo;
        public Shape ActiveSelection => DocAtivo?.Selection();
        public ShapeRange ActiveSelectionRange => DocAtivo?.SelectionRange;
        public cdrTools ActiveTool { get; set; } = cdrTools.cdrToolPick;
        public Window ActiveWindow => DocAtivo == null ? null : new WindowClass();
        public Curve CreateCurve(Document Document) => new CurveClass((DocumentClass)Document);
        public ShapeRange CreateShapeRange() => new ShapeRangeClass(Enumerable.Empty<ShapeClass>());

        public Document CreateDocument()
        {
            var d = new DocumentClass(this);
            Docs.Add(d);
            DocAtivo = d;
            return d;
        }

        /// <summary>
        /// CodePage is ignored in this stub.
        /// </summary>
        public Document OpenDocument(string FileName, int CodePage = 0)
        {
            var d = new DocumentClass(this);
            ArquivosDoSubstituto.Ler(d, FileName);
            Docs.Add(d);
            DocAtivo = d;
            return d;
        }

        public Color CreateRGBColor(int Red, int Green, int Blue) { var c = new ColorClass(this); c.RGBAssign(Red, Green, Blue); return c; }
        public Color CreateCMYKColor(int Cyan, int Magenta, int Yellow, int Black) { var c = new ColorClass(this); c.CMYKAssign(Cyan, Magenta, Yellow, Black); return c; }
        public Documents Documents => new DocumentsClass(Docs);
        public bool EventsEnabled { get; set; } = true;
        public bool Optimization { get; set; }
        /// <summary>
        /// Refresh does nothing in this stub, while in CorelDRAW it redraws the application's
        /// windows.
        /// </summary>
        public void Refresh() { }
        /// <summary>
        /// A fixed version string, whereas CorelDRAW reports the version that is running.
        /// </summary>
        public string Version => "24.0";
        public GMSManager GMSManager { get; } = new GMSManagerClass();
        public PaletteManager PaletteManager { get; }
    }

    public class GMSManagerClass : GMSManager
    {
        public object RunMacro(string ModuleName, string MacroName, params object[] Parameters)
        {
            // No macro project (GMS) is loaded in the stand-in.
            throw new InvalidOperationException($"Projeto de macros '{ModuleName}' não encontrado (substituto do Corel, sem GMS).");
        }
    }

    public class DocumentsClass : ColecaoDoSubstituto<Document>, Documents { internal DocumentsClass(IEnumerable<Document> i) : base(i) { } }

    public class DocumentClass : Document
    {
        internal readonly ApplicationClass App;
        internal readonly List<PageClass> Paginas = new List<PageClass>();
        internal PageClass PaginaAtiva;
        internal readonly List<ShapeClass> Selecionadas = new List<ShapeClass>();
        internal readonly Stack<string> Desfazer = new Stack<string>();
        internal int ProximoId = 1;
        internal string Caminho;
        private static int _contador;
        private readonly string _nomeNovo;

        internal DocumentClass(ApplicationClass app)
        {
            App = app;
            _nomeNovo = "Gráfico" + (++_contador);
            PaginaAtiva = NovaPagina();
        }

        internal double MmPorUnidade => MmPor(Unit);

        internal static double MmPor(cdrUnit u)
        {
            switch (u)
            {
                case cdrUnit.cdrMillimeter: return 1;
                case cdrUnit.cdrCentimeter: return 10;
                case cdrUnit.cdrMeter: return 1000;
                case cdrUnit.cdrKilometer: return 1000000;
                case cdrUnit.cdrInch: return 25.4;
                case cdrUnit.cdrFoot: return 304.8;
                case cdrUnit.cdrYard: return 914.4;
                case cdrUnit.cdrMile: return 1609344;
                case cdrUnit.cdrPoint: return 25.4 / 72;
                case cdrUnit.cdrPica: return 25.4 / 6;
                case cdrUnit.cdrPixel: return 25.4 / 96;
                case cdrUnit.cdrTenthMicron: return 0.0001;
                case cdrUnit.cdrDidots: return 0.376;
                case cdrUnit.cdrCicero: return 4.512;
                case cdrUnit.cdrAgate: return 25.4 / 14;
                default: return 1;
            }
        }

        internal PageClass NovaPagina()
        {
            var p = new PageClass(this);
            Paginas.Add(p);
            p.NovaCamada("Layer 1");
            return p;
        }

        public void Activate() => App.DocAtivo = this;
        public Layer ActiveLayer => PaginaAtiva.ActiveLayer;
        public Page ActivePage => PaginaAtiva;

        public Page AddPages(int NumberOfPages)
        {
            PageClass primeira = null;
            for (int i = 0; i < NumberOfPages; i++)
            {
                var p = NovaPagina();
                p.Largura = PaginaAtiva.Largura;
                p.Altura = PaginaAtiva.Altura;
                primeira = primeira ?? p;
            }
            if (primeira != null) PaginaAtiva = primeira;
            Dirty = true;
            return primeira;
        }

        /// <summary>
        /// BeginCommandGroup stores a snapshot of the whole document and EndCommandGroup does
        /// nothing, so each Undo level goes back to the state before one BeginCommandGroup call; in
        /// CorelDRAW the two calls merge the commands between them into one undo step, and commands
        /// run outside a group can be undone too, which is not so here.
        /// </summary>
        public void BeginCommandGroup(string CommandName = "") => Desfazer.Push(ArquivosDoSubstituto.Escrever(this));
        public void EndCommandGroup() { }

        public void Undo(int Levels = 1)
        {
            string estado = null;
            for (int i = 0; i < Levels && Desfazer.Count > 0; i++) estado = Desfazer.Pop();
            if (estado != null) ArquivosDoSubstituto.Restaurar(this, estado);
        }

        public void ClearSelection() => Selecionadas.Clear();

        public void Close()
        {
            App.Docs.Remove(this);
            if (App.DocAtivo == this) App.DocAtivo = App.Docs.LastOrDefault();
        }

        public Curve CreateCurve() => new CurveClass(this);

        public ShapeRange CreateShapeRangeFromArray(ref object[] ShapeArray) => new ShapeRangeClass(ShapeArray.OfType<ShapeClass>());
        public bool Dirty { get; set; }
        public double DrawingOriginX { get; set; }
        public double DrawingOriginY { get; set; }

        /// <summary>
        /// Options and PaletteOptions are ignored in this stub.
        /// </summary>
        public ExportFilter ExportEx(string FileName, cdrFilter Filter, cdrExportRange Range = cdrExportRange.cdrCurrentPage, object Options = null, object PaletteOptions = null)
        {
            IEnumerable<ShapeClass> formas;
            if (Range == cdrExportRange.cdrSelection) formas = Selecionadas.ToList();
            else if (Range == cdrExportRange.cdrCurrentPage) formas = PaginaAtiva.TodasAsFormas(false).ToList();
            else formas = Paginas.SelectMany(p => p.TodasAsFormas(false)).ToList();
            return new ExportFilterClass(this, FileName, Filter, formas);
        }

        public string FileName => Caminho == null ? "" : Path.GetFileName(Caminho);
        public string FilePath => Caminho == null ? "" : Path.GetDirectoryName(Caminho) + Path.DirectorySeparatorChar;
        public string FullFileName => Caminho ?? "";
        public string Name => Caminho == null ? _nomeNovo : Path.GetFileNameWithoutExtension(Caminho);
        public string Title => Caminho == null ? _nomeNovo : Path.GetFileName(Caminho);
        public Pages Pages => new PagesClass(Paginas);
        public void PublishToPDF(string FileName) => ArquivosDoSubstituto.PublicarPdf(this, FileName);

        public void Save()
        {
            if (Caminho == null) throw new InvalidOperationException("O documento ainda não tem arquivo; use SaveAs.");
            SaveAs(Caminho);
        }

        /// <summary>
        /// Options is ignored in this stub, unlike CorelDRAW, where it sets how the file is saved.
        /// </summary>
        public void SaveAs(string FileName, object Options = null)
        {
            File.WriteAllText(FileName, ArquivosDoSubstituto.Escrever(this));
            Caminho = Path.GetFullPath(FileName);
            Dirty = false;
        }

        public ShapeRange SelectionRange => new ShapeRangeClass(Selecionadas);
        public Shape Selection() => new ShapeClass(this, cdrShapeType.cdrSelectionShape) { Filhos = Selecionadas.ToList(), EhSelecao = true };
        public cdrUnit Unit { get; set; } = cdrUnit.cdrInch;

        /// <summary>
        /// TimeOut, Snap and CursorShape are ignored: the answer comes straight from the queue,
        /// with no waiting and no snapping.
        /// </summary>
        public int GetUserClick(out double x, out double y, out int ShiftState, int TimeOut, bool Snap, cdrCursorShape CursorShape)
        {
            x = 0; y = 0; ShiftState = 0;
            if (App.UserClicks.Count == 0) return 1;
            var clique = App.UserClicks.Dequeue();
            x = clique.x; y = clique.y; ShiftState = clique.shift;
            return 0;
        }
    }

    public class PagesClass : ColecaoDoSubstituto<Page>, Pages { internal PagesClass(IEnumerable<Page> i) : base(i) { } }

    public class PageClass : Page
    {
        internal readonly DocumentClass Doc;
        internal readonly List<LayerClass> Camadas = new List<LayerClass>();
        internal LayerClass CamadaAtiva;
        internal double Largura = 210, Altura = 297;
        private string _nome;
        internal PageClass(DocumentClass doc) { Doc = doc; }
        internal double F => Doc.MmPorUnidade;

        internal LayerClass NovaCamada(string nome)
        {
            var l = new LayerClass(this) { Nome = nome };
            Camadas.Insert(0, l);
            CamadaAtiva = CamadaAtiva ?? l;
            return l;
        }

        internal IEnumerable<ShapeClass> TodasAsFormas(bool recursivo) =>
            Camadas.SelectMany(c => recursivo ? c.Formas.SelectMany(f => f.ComDescendentes()) : c.Formas);

        public void Activate() { Doc.PaginaAtiva = this; Doc.App.DocAtivo = Doc; }
        public Layer ActiveLayer => CamadaAtiva;

        public Layer CreateLayer(string LayerName)
        {
            Doc.Dirty = true;
            return NovaCamada(LayerName);
        }

        public Shape FindShape(string Name = null, cdrShapeType Type = cdrShapeType.cdrNoShape, int StaticID = 0, bool Recursive = true) =>
            ShapesClass.Filtrar(Camadas.SelectMany(c => c.Formas), Name, Type, Recursive).FirstOrDefault(f => StaticID == 0 || f.Id == StaticID);

        public ShapeRange FindShapes(string Name = null, cdrShapeType Type = cdrShapeType.cdrNoShape, bool Recursive = true) =>
            new ShapeRangeClass(ShapesClass.Filtrar(Camadas.SelectMany(c => c.Formas), Name, Type, Recursive));

        public int Index => Doc.Paginas.IndexOf(this) + 1;
        public Layers Layers => new LayersClass(Camadas);
        public string Name { get => _nome ?? "Página " + Index; set => _nome = value; }

        /// <summary>Selects the top shapes under the point (on the outline, or inside a filled one) and returns the selection.</summary>
        public Shape SelectShapesAtPoint(double x, double y, bool SelectUnfilled, double HotArea = -1)
        {
            Doc.Selecionadas.Clear();
            foreach (var c in Camadas.Where(c => c.Visivel))
                foreach (var f in c.Formas)
                {
                    var onde = f.IsOnShape(x, y, HotArea);
                    if (onde == cdrPositionOfPointOverShape.cdrOnMarginOfShape
                        || (onde == cdrPositionOfPointOverShape.cdrInsideShape && (SelectUnfilled || f.Preenchimento.Tipo != cdrFillType.cdrNoFill)))
                        Doc.Selecionadas.Add(f);
                }
            return Doc.Selection();
        }

        public void SetSize(double Width, double Height) { Largura = Width * F; Altura = Height * F; }
        public Shapes Shapes => new ShapesClass(Camadas.SelectMany(c => c.Formas));
    }

    public class LayersClass : ColecaoDoSubstituto<Layer>, Layers
    {
        internal LayersClass(IEnumerable<Layer> i) : base(i) { }
        public Layer Find(string LayerName) => Itens.FirstOrDefault(l => l.Name == LayerName);
    }

    public class LayerClass : Layer
    {
        internal PageClass Pagina;
        internal string Nome;
        internal bool Visivel = true;
        /// <summary>Front to back: item 1 of Shapes is the topmost shape, as in the host.</summary>
        internal readonly List<ShapeClass> Formas = new List<ShapeClass>();
        internal LayerClass(PageClass pagina) { Pagina = pagina; }
        internal DocumentClass Doc => Pagina.Doc;
        internal double F => Doc.MmPorUnidade;

        internal ShapeClass Acrescentar(ShapeClass f)
        {
            f.Camada = this;
            f.Pai = null;
            Formas.Insert(0, f);
            Doc.Dirty = true;
            return f;
        }

        public void Activate() => Pagina.CamadaAtiva = this;

        public void Delete()
        {
            foreach (var f in Formas.ToList()) f.Delete();
            Pagina.Camadas.Remove(this);
            if (Pagina.CamadaAtiva == this) Pagina.CamadaAtiva = Pagina.Camadas.FirstOrDefault() ?? Pagina.NovaCamada("Layer 1");
            Doc.Dirty = true;
        }

        /// <summary>
        /// No layer is special in this stub, whereas in CorelDRAW layers such as Guides are.
        /// </summary>
        public bool IsSpecialLayer => false;
        public string Name { get => Nome; set => Nome = value; }
        public bool Printable { get; set; } = true;
        public bool Visible { get => Visivel; set => Visivel = value; }
        public Shapes Shapes => new ShapesClass(Formas);

        public ShapeRange Paste()
        {
            var coladas = Doc.App.AreaDeTransferencia.Select(f => Acrescentar(f.Clonar(Doc))).ToList();
            Doc.Selecionadas.Clear();
            Doc.Selecionadas.AddRange(coladas);
            return new ShapeRangeClass(coladas);
        }

        /// <summary>
        /// LanguageID, CharSet, Bold, Italic, Underline and Alignment are ignored in this stub.
        /// </summary>
        public Shape CreateArtisticText(double Left, double Bottom, string Text, cdrTextLanguage LanguageID = cdrTextLanguage.cdrLanguageNone, cdrTextCharSet CharSet = cdrTextCharSet.cdrCharSetMixed, string Font = "", float Size = 0, cdrTriState Bold = cdrTriState.cdrUndefined, cdrTriState Italic = cdrTriState.cdrUndefined, cdrFontLine Underline = cdrFontLine.cdrMixedFontLine, cdrAlignment Alignment = cdrAlignment.cdrMixedAlignment)
        {
            var f = new ShapeClass(Doc, cdrShapeType.cdrTextShape)
            {
                Texto = new TextClass(cdrTextType.cdrArtisticText) { Conteudo = Text ?? "", Fonte = Font, Tamanho = Size > 0 ? Size : 24 }
            };
            f.Preenchimento.ApplyUniformFill(Doc.App.CreateCMYKColor(0, 0, 0, 100));
            f.Contorno.SetNoOutline();
            f.Geometria = f.CaixaDoTexto(Left * F, Bottom * F);
            return Acrescentar(f);
        }

        /// <summary>
        /// LanguageID, CharSet, Bold, Italic, Underline and Alignment are ignored in this stub.
        /// </summary>
        public Shape CreateParagraphText(double Left, double Top, double Right, double Bottom, string Text = "", cdrTextLanguage LanguageID = cdrTextLanguage.cdrLanguageNone, cdrTextCharSet CharSet = cdrTextCharSet.cdrCharSetMixed, string Font = "", float Size = 0, cdrTriState Bold = cdrTriState.cdrUndefined, cdrTriState Italic = cdrTriState.cdrUndefined, cdrFontLine Underline = cdrFontLine.cdrMixedFontLine, cdrAlignment Alignment = cdrAlignment.cdrMixedAlignment)
        {
            var f = new ShapeClass(Doc, cdrShapeType.cdrTextShape)
            {
                Texto = new TextClass(cdrTextType.cdrParagraphText) { Conteudo = Text ?? "", Fonte = Font, Tamanho = Size > 0 ? Size : 24 }
            };
            f.Preenchimento.ApplyUniformFill(Doc.App.CreateCMYKColor(0, 0, 0, 100));
            f.Contorno.SetNoOutline();
            f.Geometria = ShapeClass.Retangulo(Doc, Left * F, Top * F, Right * F, Bottom * F);
            return Acrescentar(f);
        }

        public Shape CreateCurve(Curve Source)
        {
            var f = new ShapeClass(Doc, cdrShapeType.cdrCurveShape) { Geometria = ((CurveClass)Source).Clonar() };
            f.Geometria.Doc = Doc;
            return Acrescentar(f);
        }

        /// <summary>
        /// StartAngle, EndAngle and Pie are ignored: the stub always builds a closed full ellipse,
        /// whereas CorelDRAW makes an arc or a pie when the angles differ.
        /// </summary>
        public Shape CreateEllipse2(double CenterX, double CenterY, double Radius1, double Radius2 = 0, double StartAngle = 90, double EndAngle = 90, bool Pie = false)
        {
            double rx = Radius1 * F, ry = (Radius2 > 0 ? Radius2 : Radius1) * F;
            Pt c = new Pt(CenterX * F, CenterY * F);
            var curva = new CurveClass(Doc);
            var s = new SubPathClass(curva);
            curva.Subs.Add(s);
            // four cubic quarter arcs
            const double k = 0.5522847498;
            Pt[] p = { new Pt(c.X + rx, c.Y), new Pt(c.X, c.Y + ry), new Pt(c.X - rx, c.Y), new Pt(c.X, c.Y - ry) };
            Pt[] t = { new Pt(0, ry * k), new Pt(-rx * k, 0), new Pt(0, -ry * k), new Pt(rx * k, 0) };
            for (int i = 0; i < 4; i++) s.Nos.Add(new NodeClass(s, p[i]) { Tipo = cdrNodeType.cdrSymmetricalNode });
            for (int i = 0; i < 4; i++)
                s.Segs.Add(new SegmentClass(s) { Curvo = true, C1 = p[i] + t[i], C2 = p[(i + 1) % 4] - t[(i + 1) % 4] });
            s.Fechado = true;
            return Acrescentar(new ShapeClass(Doc, cdrShapeType.cdrEllipseShape) { Geometria = curva });
        }

        /// <summary>
        /// The corner arguments are ignored, so the rectangle always has square corners, unlike
        /// CorelDRAW, which rounds them.
        /// </summary>
        public Shape CreateRectangle(double Left, double Top, double Right, double Bottom, int CornerUL = 0, int CornerUR = 0, int CornerLR = 0, int CornerLL = 0) =>
            Acrescentar(new ShapeClass(Doc, cdrShapeType.cdrRectangleShape) { Geometria = ShapeClass.Retangulo(Doc, Left * F, Top * F, Right * F, Bottom * F) });
    }

    public class ShapesClass : ColecaoDoSubstituto<Shape>, Shapes
    {
        internal ShapesClass(IEnumerable<ShapeClass> i) : base(i) { }

        internal static IEnumerable<ShapeClass> Filtrar(IEnumerable<ShapeClass> formas, string nome, cdrShapeType tipo, bool recursivo) =>
            (recursivo ? formas.SelectMany(f => f.ComDescendentes()) : formas)
                .Where(f => (string.IsNullOrEmpty(nome) || f.Nome == nome) && (tipo == cdrShapeType.cdrNoShape || f.Tipo == tipo));

        public ShapeRange All() => new ShapeRangeClass(Itens.Cast<ShapeClass>());
        public ShapeRange FindShapes(string Name = null, cdrShapeType Type = cdrShapeType.cdrNoShape, bool Recursive = true) =>
            new ShapeRangeClass(Filtrar(Itens.Cast<ShapeClass>(), Name, Type, Recursive));
    }

    public class ShapeRangeClass : ColecaoDoSubstituto<Shape>, ShapeRange
    {
        internal ShapeRangeClass(IEnumerable<ShapeClass> i) : base(i) { }
        private IEnumerable<ShapeClass> Formas => Itens.Cast<ShapeClass>();
        private DocumentClass Doc => Formas.FirstOrDefault()?.Doc;

        public void Add(Shape Shape) { if (!Itens.Contains(Shape)) Itens.Add(Shape); }

        /// <summary>Joins the shapes' subpaths into one curve shape, which takes the first shape's place and style.</summary>
        public Shape Combine()
        {
            var formas = Formas.ToList();
            if (formas.Count == 0) return null;
            var primeira = formas[0];
            var curva = new CurveClass(primeira.Doc);
            foreach (var f in formas)
                foreach (var g in f.ComDescendentes().Where(d => d.Geometria != null))
                    foreach (var s in g.Geometria.Subs) curva.Subs.Add(s.Clonar(curva));
            primeira.Filhos = null;
            primeira.Texto = null;
            primeira.Tipo = cdrShapeType.cdrCurveShape;
            primeira.Geometria = curva;
            foreach (var f in formas.Skip(1)) f.Delete();
            return primeira;
        }

        public void CreateSelection()
        {
            var doc = Doc;
            if (doc == null) return;
            doc.Selecionadas.Clear();
            doc.Selecionadas.AddRange(Formas);
        }

        public ShapeRange Duplicate(double OffsetX = 0, double OffsetY = 0) => new ShapeRangeClass(Formas.Select(f => (ShapeClass)f.Duplicate(OffsetX, OffsetY)).ToList());

        public Shape Group()
        {
            var formas = Formas.ToList();
            if (formas.Count == 0) return null;
            var camada = formas[0].Camada;
            int posicao = formas.Where(f => f.Camada == camada && f.Pai == null).Select(f => camada.Formas.IndexOf(f)).DefaultIfEmpty(0).Min();
            var grupo = new ShapeClass(formas[0].Doc, cdrShapeType.cdrGroupShape) { Filhos = new List<ShapeClass>() };
            foreach (var f in formas)
            {
                f.Desligar();
                f.Pai = grupo;
                f.Camada = camada;
                grupo.Filhos.Add(f);
            }
            grupo.Camada = camada;
            camada.Formas.Insert(Math.Max(0, Math.Min(posicao, camada.Formas.Count)), grupo);
            return grupo;
        }

        public void MoveToLayer(Layer Layer) { foreach (var f in Formas.ToList()) f.MoveToLayer(Layer); }
    }

    public class WindowClass : Window
    {
        public ActiveView ActiveView { get; } = new ActiveViewClass();
    }

    /// <summary>The stand-in draws nothing on screen, so the view has nothing to fit.</summary>
    public class ActiveViewClass : ActiveView
    {
        public void ToFitSelection() { }
    }
}
