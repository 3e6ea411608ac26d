/*
 * Keeps a JSON list of predefined custom marks on disk and turns the single curve selected in the
 * active CorelDRAW document into a new mark. Listar and Salvar read and rewrite the whole file
 * with JavaScriptSerializer, so callers change the list in memory and save all of it back.
 * CapturarSelecaoAtual checks the selection and measures it in millimeters. It then samples 101
 * points along the path and maps them into a frame whose U axis is the line from the first node to
 * the last, scaled to 5 mm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Corel.Interop.VGCore;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;

namespace BridaRix
{
    /// <summary>
    /// Gerencia a lista de marcas personalizadas predefinidas (nome + pontos UV),
    /// persistida em assets/marcas_personalizadas.json.
    /// </summary>
    public class MarcaPersonalizadaService : IMarcaPersonalizadaService
    {
        private const string NomeArquivo = "marcas_personalizadas.json";
        /// <summary>
        /// Number of equal steps along the path. The capture loop runs from 0 to this value
        /// inclusive, so each mark gets 101 points.
        /// </summary>
        private const int AmostragemCaptura = 100;

        private readonly Corel.Interop.VGCore.Application _corel;

        public MarcaPersonalizadaService(Corel.Interop.VGCore.Application corel)
        {
            _corel = corel;
        }

        private string CaminhoArquivo
        {
            get { return Path.Combine(Constants.ResolvedAssetsPath, NomeArquivo); }
        }

        public bool HasDoc()
        {
            return _corel.Documents.Count > 0;
        }

        public List<MarcaPersonalizadaPredefinida> Listar()
        {
            // A missing file, unreadable file, malformed JSON or JSON null all give an empty list,
            // so callers never get null or an exception from here.
            try
            {
                if (!File.Exists(CaminhoArquivo))
                    return new List<MarcaPersonalizadaPredefinida>();
                string json = File.ReadAllText(CaminhoArquivo);
                var ser = new JavaScriptSerializer();
                return ser.Deserialize<List<MarcaPersonalizadaPredefinida>>(json) ?? new List<MarcaPersonalizadaPredefinida>();
            }
            catch (Exception)
            {
                return new List<MarcaPersonalizadaPredefinida>();
            }
        }

        /// <summary>
        /// Overwrites the whole file with the given list, writing a null list as an empty JSON
        /// array. Write errors are not caught.
        /// </summary>
        public void Salvar(List<MarcaPersonalizadaPredefinida> marcas)
        {
            var ser = new JavaScriptSerializer();
            string json = ser.Serialize(marcas ?? new List<MarcaPersonalizadaPredefinida>());
            File.WriteAllText(CaminhoArquivo, json);
        }

        /// <summary>
        /// Normaliza a curva selecionada pra o modelo de marca personalizada: primeiro no = origem,
        /// ultimo no = fim da base. O traco e amostrado ao longo do caminho e escalado pra uma base
        /// de 5mm; se o V passar do limite, ele e reduzido proporcionalmente.
        /// </summary>
        public MarcaPersonalizadaPredefinida CapturarSelecaoAtual()
        {
            if (!HasDoc())
                throw new InvalidOperationException("Nenhum documento aberto no CorelDRAW.");

            Document doc = _corel.ActiveDocument;
            // Positions, the 5 mm base and the V limit all assume millimeters. The finally block
            // restores the original unit on every exit, including each validation throw.
            cdrUnit unidadeOriginal = doc.Unit;
            doc.Unit = cdrUnit.cdrMillimeter;
            try
            {
                ShapeRange sel = doc.SelectionRange;
                if (sel == null || sel.Count == 0)
                    throw new InvalidOperationException("Selecione o desenho da marca personalizada antes de capturar.");
                if (sel.Count > 1)
                    throw new InvalidOperationException("Selecione uma única forma (o desenho da marca), não várias.");

                Shape shape = sel[1];
                if (shape.Type == cdrShapeType.cdrGroupShape)
                    throw new InvalidOperationException("Selecione uma forma única (combine/junte o desenho antes, se for composto de várias partes).");
                // The conversion changes the document itself, so the selected object stays a curve
                // afterwards.
                if (shape.Type != cdrShapeType.cdrCurveShape)
                    shape.ConvertToCurves();

                Curve curve = shape.Curve;
                if (curve == null || curve.SubPaths.Count != 1)
                    throw new InvalidOperationException("O desenho precisa ser um único traçado contínuo (não várias partes separadas).");

                SubPath sub = curve.SubPaths[1];
                // The subpath is opened in the document so that its first and last nodes can be
                // the two ends of the base.
                if (sub.Closed)
                    sub.Closed = false;

                Nodes nodes = sub.Nodes;
                if (nodes == null || nodes.Count < 2)
                    throw new InvalidOperationException("O desenho selecionado não tem pontos suficientes.");

                Node primeiroNo = nodes[1];
                Node ultimoNo = nodes[nodes.Count];
                double bX = primeiroNo.PositionX;
                double bY = primeiroNo.PositionY;
                double dxBase = ultimoNo.PositionX - bX;
                double dyBase = ultimoNo.PositionY - bY;
                double comprimentoBase = Math.Sqrt(dxBase * dxBase + dyBase * dyBase);
                if (comprimentoBase < 1e-6)
                    throw new InvalidOperationException("Os dois extremos do desenho estão no mesmo lugar - não dá pra determinar uma base.");

                // Unit vector along the base chord. The normal below is this vector turned a
                // quarter turn counterclockwise, so positive V lies left of the first-to-last
                // direction. Example: nodes (2,1) and (12,1) give length 10, axis (1,0), normal
                // (0,1) and scale 0.5.
                double ax = dxBase / comprimentoBase;
                double ay = dyBase / comprimentoBase;
                // base: origem (1° ponto no desenho) -> U=0, último ponto -> U=5; vertical = perpendicular a base
                double nx = -ay;
                double ny = ax;
                // escala que leva o comprimento da base a 5mm (aplicada em U e V)
                double fatorEscala = 5.0 / comprimentoBase;

                var pontos = new List<PontoUV>();
                double maxVAbs = 0;
                for (int i = 0; i <= AmostragemCaptura; i++)
                {
                    double ts = (double)i / AmostragemCaptura;
                    Point p = sub.GetPointAt(ts, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                    double relX = p.x - bX;
                    double relY = p.y - bY;
                    // With that example base, a sample at (7,4) is (5,3) relative to the origin,
                    // which gives U = 2.5 and V = 1.5.
                    double relU = (relX * ax + relY * ay) * fatorEscala;
                    double v = (relX * nx + relY * ny) * fatorEscala;
                    pontos.Add(new PontoUV { U = relU, V = v });
                    double vAbs = Math.Abs(v);
                    if (vAbs > maxVAbs) maxVAbs = vAbs;
                }

                // limita a altura da marca
                const double maxAbsVDisponivel = 2.3745;
                // Only V is scaled, so U keeps spanning the base while the drawing is flattened.
                // Example: a peak |V| of 4.749 gives escala 0.5, which halves every V.
                if (maxVAbs > maxAbsVDisponivel)
                {
                    double escala = maxAbsVDisponivel / maxVAbs;
                    foreach (PontoUV p in pontos)
                        p.V *= escala;
                }

                // The name is left empty. LarguraMm matches the 5 mm base that U was scaled to.
                return new MarcaPersonalizadaPredefinida
                {
                    Nome = string.Empty,
                    LarguraMm = 5.0,
                    Pontos = pontos,
                };
            }
            finally
            {
                doc.Unit = unidadeOriginal;
            }
        }
    }
}
