using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Corel.Interop.VGCore;

namespace TelveLin
{
    // ==========================================================================
    // IMPLEMENTAÇÃO
    // ==========================================================================
    /// <summary>
    /// Automação do Corel comum aos add-ins. Não guarda estado de documento: cada chamada lê o
    /// documento ativo da aplicação, por isso uma única instância serve a todos (singleton).
    /// Cores são identificadas pelo texto CMYK "C,M,Y,K" (inteiros de 0 a 100).
    /// </summary>
    public class CorelAutomationService : ICorelAutomationService
    {
        private readonly Application _app;

        public CorelAutomationService(Application app)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
        }

        private Document Doc => DocExists() ? _app.ActiveDocument : null;

        // Document Methods
        public bool DocExists()
        {
            return _app.Documents.Count > 0 && _app.ActiveDocument != null;
        }

        /// <summary>Medidas em milímetros: áreas e comprimentos lidos das curvas saem em mm.</summary>
        public void ConfigureDocument(Document doc)
        {
            if (doc == null) return;
            doc.Unit = cdrUnit.cdrMillimeter;
        }

        // Selection Methods
        public bool SelectExists()
        {
            if (!DocExists()) return false;
            var sr = _app.ActiveSelectionRange;
            return sr != null && sr.Count > 0;
        }

        public void ClearSelection()
        {
            Doc?.ClearSelection();
        }

        public ShapeRange GetSelectedShapes()
        {
            return DocExists() ? _app.ActiveSelectionRange : null;
        }

        /// <summary>Seleciona as formas das camadas visíveis da página ativa.</summary>
        public void SelectAllShapes()
        {
            var doc = Doc;
            if (doc == null) return;
            doc.ClearSelection();
            var todas = _app.CreateShapeRange();
            foreach (Shape s in FormasVisiveis(doc)) todas.Add(s);
            if (todas.Count > 0) todas.CreateSelection();
        }

        // Layer Methods
        /// <summary>Cria a camada na página ativa (ou reaproveita a de mesmo nome) e a deixa ativa.</summary>
        public void CreateLayer(string nameLayer)
        {
            var doc = Doc;
            if (doc == null) return;
            Layer camada = doc.ActivePage.Layers.Find(nameLayer) ?? doc.ActivePage.CreateLayer(nameLayer);
            camada.Activate();
        }

        public Layer GetActiveLayer()
        {
            return Doc?.ActiveLayer;
        }

        public void HideAllLayersExcept(string nameOfLayerToRemain)
        {
            var doc = Doc;
            if (doc == null) return;
            foreach (Layer camada in doc.ActivePage.Layers)
                if (!camada.IsSpecialLayer)
                    camada.Visible = camada.Name == nameOfLayerToRemain;
        }

        public void ShowAllLayers()
        {
            var doc = Doc;
            if (doc == null) return;
            foreach (Layer camada in doc.ActivePage.Layers)
                if (!camada.IsSpecialLayer)
                    camada.Visible = true;
        }

        public void DeleteLayer(string layerName)
        {
            Doc?.ActivePage.Layers.Find(layerName)?.Delete();
        }

        // Palette Methods
        public void OpenColorPalette(string paletteFilePath)
        {
            _app.PaletteManager.OpenPalette(paletteFilePath);
        }

        /// <summary>
        /// Cria a paleta vazia no arquivo e a deixa aberta. Devolve false quando o arquivo já existe
        /// ou não há documento aberto.
        /// </summary>
        public bool CriarNovaPaleta(string paletteFilePath, string nomeDaPaleta)
        {
            if (!DocExists() || File.Exists(paletteFilePath)) return false;
            _app.PaletteManager.CreatePalette(nomeDaPaleta, paletteFilePath);
            return true;
        }

        /// <summary>Torna padrão a paleta aberta com esse nome; null quando ela não está aberta.</summary>
        public Palette TornarPaletaPadrao(string nomeDaPaleta)
        {
            var paleta = _app.PaletteManager.GetPalette(nomeDaPaleta);
            if (paleta == null) return null;
            _app.PaletteManager.DefaultPalette = paleta;
            return paleta;
        }

        public ObservableCollection<string> BuscarPaletasDeCores()
        {
            var nomes = new ObservableCollection<string>();
            foreach (Palette paleta in _app.PaletteManager.OpenPalettes) nomes.Add(paleta.Name);
            return nomes;
        }

        public ObservableCollection<CorInfo> BuscarCoresDaPaleta(string nomeDaPaleta)
        {
            var cores = new ObservableCollection<CorInfo>();
            var paleta = PaletaPeloNome(nomeDaPaleta);
            if (paleta == null) return cores;
            for (int i = 1; i <= paleta.ColorCount; i++)
            {
                Color cor = paleta.Color(i);
                cores.Add(new CorInfo(ComponentesCmyk(cor), cor.Name));
            }
            return cores;
        }

        /// <summary>
        /// Nome da cor quando ela está na paleta (uma cor da paleta sem nome é devolvida pelos seus
        /// componentes); fora dela, os próprios componentes "C,M,Y,K". Vazio quando a paleta não
        /// existe ou não tem cores.
        /// </summary>
        public string MapColorToPalette(string cmykComponents, string paletteName)
        {
            var paleta = PaletaPeloNome(paletteName);
            if (paleta == null || paleta.ColorCount == 0) return "";

            int indice = IndiceDaCor(paleta, cmykComponents);
            if (indice == 0) return NormalizarCmyk(cmykComponents);
            Color cor = paleta.Color(indice);
            return string.IsNullOrEmpty(cor.Name) ? ComponentesCmyk(cor) : cor.Name;
        }

        public void AdicionarCorNaPaleta(string nomeDaPaleta, string cmykComponents, string nomeDaCor)
        {
            var paleta = PaletaAberta(nomeDaPaleta);
            Color cor = StringToCMYKColor(cmykComponents);
            cor.Name = nomeDaCor ?? string.Empty;
            paleta.AddColor(cor);
            paleta.Save();
        }

        public void RemoverCorDaPaleta(string nomeDaPaleta, string cmykComponents)
        {
            var paleta = PaletaAberta(nomeDaPaleta);
            int indice = IndiceDaCor(paleta, cmykComponents);
            if (indice == 0) return;
            paleta.RemoveColor(indice);
            paleta.Save();
        }

        public void RenomearCorNaPaleta(string nomeDaPaleta, string cmykComponents, string novoNome)
        {
            var paleta = PaletaAberta(nomeDaPaleta);
            int indice = IndiceDaCor(paleta, cmykComponents);
            if (indice == 0) return;
            paleta.NameColor(indice, novoNome ?? string.Empty);
            paleta.Save();
        }

        /// <summary>A paleta aberta com esse nome; null quando o nome é vazio ou ela não está aberta.</summary>
        private Palette PaletaPeloNome(string nomeDaPaleta)
        {
            return string.IsNullOrEmpty(nomeDaPaleta) ? null : _app.PaletteManager.GetPalette(nomeDaPaleta);
        }

        private Palette PaletaAberta(string nomeDaPaleta)
        {
            var paleta = PaletaPeloNome(nomeDaPaleta);
            if (paleta == null) throw new InvalidOperationException($"A paleta '{nomeDaPaleta}' não está aberta no Corel.");
            return paleta;
        }

        /// <summary>Posição (base 1) da primeira cor com esses componentes CMYK; 0 quando não há.</summary>
        private int IndiceDaCor(Palette paleta, string cmykComponents)
        {
            string procurada = NormalizarCmyk(cmykComponents);
            for (int i = 1; i <= paleta.ColorCount; i++)
                if (ComponentesCmyk(paleta.Color(i)) == procurada) return i;
            return 0;
        }

        // Palette -> Canvas Sync Methods
        public void SelectShapesByColor(CorInfo cor)
        {
            SelecionarPor(cor, (s, cmyk) => CorDoContorno(s) == cmyk || CorDoPreenchimento(s) == cmyk);
        }

        public void SelectShapesByOutlineColor(CorInfo cor)
        {
            SelecionarPor(cor, (s, cmyk) => CorDoContorno(s) == cmyk);
        }

        public void SelectShapesByFillColor(CorInfo cor)
        {
            SelecionarPor(cor, (s, cmyk) => CorDoPreenchimento(s) == cmyk);
        }

        private void SelecionarPor(CorInfo cor, Func<Shape, string, bool> criterio)
        {
            var doc = Doc;
            if (doc == null) return;
            doc.ClearSelection();
            if (cor == null || string.IsNullOrEmpty(cor.Componentes)) return;
            string cmyk = NormalizarCmyk(cor.Componentes);
            var achadas = _app.CreateShapeRange();
            foreach (Shape s in FormasVisiveis(doc))
                if (criterio(s, cmyk)) achadas.Add(s);
            if (achadas.Count > 0) achadas.CreateSelection();
        }

        /// <summary>Área, em mm², das formas com essa cor de contorno (as formas ficam selecionadas). 0: nada selecionado.</summary>
        public double GetShapesAreaByColor(CorInfo cor)
        {
            SelectShapesByOutlineColor(cor);
            return GetShapesAreaBySelection();
        }

        /// <summary>Comprimento, em mm, das formas com essa cor de contorno (as formas ficam selecionadas).</summary>
        public double GetShapesLengthByColor(CorInfo cor)
        {
            SelectShapesByOutlineColor(cor);
            return GetShapesLengthBySelection();
        }

        public double GetShapesAreaBySelection()
        {
            return SomarNaSelecao(curva => curva.Area);
        }

        public double GetShapesLengthBySelection()
        {
            return SomarNaSelecao(curva => curva.Length);
        }

        private double SomarNaSelecao(Func<Curve, double> medida)
        {
            if (!SelectExists()) return 0;
            ConfigureDocument(_app.ActiveDocument);
            double total = 0;
            foreach (Shape s in _app.ActiveSelectionRange)
                foreach (Shape folha in Folhas(s))
                {
                    Curve curva = folha.DisplayCurve;
                    if (curva != null) total += medida(curva);
                }
            return total;
        }

        // Analysis Methods
        /// <summary>Cores de contorno distintas da seleção, cada uma com o nome da cor correspondente da paleta.</summary>
        public ObservableCollection<CorInfo> GetUniqueColorListOfSelection(string paletteNameForMapping)
        {
            var cores = new ObservableCollection<CorInfo>();
            if (!SelectExists()) return cores;
            var vistas = new HashSet<string>();
            foreach (Shape s in _app.ActiveSelectionRange)
                foreach (Shape folha in Folhas(s))
                {
                    string cmyk = CorDoContorno(folha);
                    if (cmyk != null && vistas.Add(cmyk))
                        cores.Add(new CorInfo(cmyk, MapColorToPalette(cmyk, paletteNameForMapping)));
                }
            return cores;
        }

        // Utility Methods
        /// <summary>Cores distintas (contorno e preenchimento) das formas da faixa, em "C,M,Y,K".</summary>
        public List<string> GetUniqueColors(ShapeRange sr)
        {
            var cores = new List<string>();
            if (sr == null) return cores;
            foreach (Shape s in sr)
                foreach (Shape folha in Folhas(s))
                    foreach (string cmyk in new[] { CorDoContorno(folha), CorDoPreenchimento(folha) })
                        if (cmyk != null && !cores.Contains(cmyk)) cores.Add(cmyk);
            return cores;
        }

        public Color StringToCMYKColor(string strCor)
        {
            int[] v = LerCmyk(strCor);
            return _app.CreateCMYKColor(v[0], v[1], v[2], v[3]);
        }

        public Color StringToRGBColor(string strCor)
        {
            Color cor = StringToCMYKColor(strCor);
            cor.ConvertToRGB();
            return cor;
        }

        /// <summary>O contorno recebe a cor do preenchimento uniforme (nos grupos, em cada forma).</summary>
        public void FillColorToContourColor(Shape s)
        {
            if (s == null) return;
            foreach (Shape folha in Folhas(s))
                if (folha.Fill.Type == cdrFillType.cdrUniformFill)
                    folha.Outline.Color = folha.Fill.UniformColor;
        }

        /// <summary>Comprimento, em mm, dos contornos dessa cor nas camadas visíveis da página ativa.</summary>
        public double GetPerimeterByColor(Color cor)
        {
            var doc = Doc;
            if (doc == null || cor == null) return 0;
            ConfigureDocument(doc);
            string cmyk = ComponentesCmyk(cor);
            double total = 0;
            foreach (Shape s in FormasVisiveis(doc))
                foreach (Shape folha in Folhas(s))
                    if (CorDoContorno(folha) == cmyk)
                        total += folha.DisplayCurve?.Length ?? 0;
            return total;
        }

        /// <summary>Diálogo de cores do Corel; devolve "C,M,Y,K" ou null quando cancelado.</summary>
        public string EscolherCorViaDialogoNativo(int parentWindowHandle)
        {
            Color cor = _app.CreateCMYKColor(0, 0, 0, 100);
            if (!cor.UserAssign(parentWindowHandle)) return null;
            return ComponentesCmyk(cor);
        }

        // ==========================================================================
        // AUXILIARES
        // ==========================================================================
        private static IEnumerable<Shape> FormasVisiveis(Document doc)
        {
            foreach (Layer camada in doc.ActivePage.Layers)
                if (camada.Visible && !camada.IsSpecialLayer)
                    foreach (Shape s in camada.Shapes)
                        yield return s;
        }

        /// <summary>A forma, ou as formas dentro dela quando é um grupo (em todos os níveis).</summary>
        private static IEnumerable<Shape> Folhas(Shape s)
        {
            if (s.Type != cdrShapeType.cdrGroupShape)
            {
                yield return s;
                yield break;
            }
            foreach (Shape filha in s.Shapes)
                foreach (Shape folha in Folhas(filha))
                    yield return folha;
        }

        private static string CorDoContorno(Shape s)
        {
            if (s.Outline == null || s.Outline.Type == cdrOutlineType.cdrNoOutline || s.Outline.Color == null) return null;
            return ComponentesCmyk(s.Outline.Color);
        }

        private static string CorDoPreenchimento(Shape s)
        {
            if (s.Fill == null || s.Fill.Type != cdrFillType.cdrUniformFill || s.Fill.UniformColor == null) return null;
            return ComponentesCmyk(s.Fill.UniformColor);
        }

        /// <summary>Componentes CMYK da cor em "C,M,Y,K" (uma cor RGB é convertida).</summary>
        private static string ComponentesCmyk(Color cor)
        {
            return $"{cor.CMYKCyan},{cor.CMYKMagenta},{cor.CMYKYellow},{cor.CMYKBlack}";
        }

        private static string NormalizarCmyk(string cmyk)
        {
            return string.Join(",", LerCmyk(cmyk));
        }

        /// <summary>Lê "C,M,Y,K" (inteiros de 0 a 100).</summary>
        private static int[] LerCmyk(string cmyk)
        {
            var partes = (cmyk ?? "").Split(',');
            var v = new int[4];
            if (partes.Length != 4)
                throw new FormatException($"Cor CMYK inválida: '{cmyk}' (esperado \"C,M,Y,K\").");
            for (int i = 0; i < 4; i++)
                if (!int.TryParse(partes[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v[i]) || v[i] < 0 || v[i] > 100)
                    throw new FormatException($"Cor CMYK inválida: '{cmyk}' (cada componente de 0 a 100).");
            return v;
        }
    }
}
