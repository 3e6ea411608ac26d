// Stand-in for the host's (CorelDRAW's) interop assembly Corel.Interop.VGCore: not the real
// assembly. Colour palettes: named lists of named colours, kept in a file of the stand-in's own
// XML format (<paleta nome=".."><cor nome=".." valor="CMYK c,m,y,k"/></paleta>).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Corel.Interop.VGCore
{
    public class PaletteManagerClass : PaletteManager
    {
        private readonly ApplicationClass _app;
        internal readonly List<PaletteClass> Abertas = new List<PaletteClass>();
        internal PaletteManagerClass(ApplicationClass app) { _app = app; }

        /// <summary>
        /// Abertas starts empty and, in this file, grows only through OpenPalette and
        /// CreatePalette, so this stub reports no open palettes before those calls, whereas the
        /// host also lists the palettes open in its own window.
        /// </summary>
        public Palettes OpenPalettes => new PalettesClass(Abertas);

        /// <summary>Opens the palette file (an open one of the same file is returned as it is).</summary>
        public Palette OpenPalette(string FileName)
        {
            string caminho = Path.GetFullPath(FileName);
            var aberta = Abertas.FirstOrDefault(p => string.Equals(p.Arquivo, caminho, StringComparison.OrdinalIgnoreCase));
            if (aberta != null) return aberta;
            var raiz = XElement.Load(caminho);
            var paleta = new PaletteClass(caminho) { Name = (string)raiz.Attribute("nome") ?? Path.GetFileNameWithoutExtension(caminho) };
            foreach (var e in raiz.Elements("cor"))
            {
                var cor = ArquivosDoSubstituto.CorDoTexto(_app, (string)e.Attribute("valor"));
                cor.Name = (string)e.Attribute("nome") ?? "";
                paleta.Cores.Add(cor);
            }
            Abertas.Add(paleta);
            return paleta;
        }

        /// <summary>Creates an empty palette, saves it and opens it; an existing file is an error unless Overwrite.</summary>
        public Palette CreatePalette(string Name, string FileName, bool Overwrite = false)
        {
            string caminho = Path.GetFullPath(FileName);
            if (File.Exists(caminho) && !Overwrite) throw new IOException("O arquivo de paleta já existe: " + caminho);
            Abertas.RemoveAll(p => string.Equals(p.Arquivo, caminho, StringComparison.OrdinalIgnoreCase));
            var paleta = new PaletteClass(caminho) { Name = Name };
            paleta.Save();
            Abertas.Add(paleta);
            return paleta;
        }

        public Palette GetPalette(string Name) => Abertas.FirstOrDefault(p => p.Name == Name);

        /// <summary>
        /// A plain stored value that is null until set, whereas the host returns its own default
        /// palette.
        /// </summary>
        public Palette DefaultPalette { get; set; }
    }

    public class PalettesClass : ColecaoDoSubstituto<Palette>, Palettes { internal PalettesClass(IEnumerable<Palette> i) : base(i) { } }

    public class PaletteClass : Palette
    {
        internal readonly string Arquivo;
        internal readonly List<ColorClass> Cores = new List<ColorClass>();
        internal PaletteClass(string arquivo) { Arquivo = arquivo; }

        public string Name { get; set; }
        public int ColorCount => Cores.Count;

        public Color Color(int Index)
        {
            if (Index < 1 || Index > Cores.Count) throw new ArgumentOutOfRangeException(nameof(Index), "Índice fora da paleta (base 1).");
            return Cores[Index - 1];
        }

        public void AddColor(Color Color) => Cores.Add(((ColorClass)Color).Clonar());
        public void RemoveColor(int Index) => Cores.RemoveAt(Index - 1);
        public void NameColor(int Index, string Name) => Cores[Index - 1].Name = Name ?? "";

        public void Save()
        {
            new XElement("paleta", new XAttribute("nome", Name ?? ""),
                Cores.Select(c => new XElement("cor", new XAttribute("nome", c.Name ?? ""), new XAttribute("valor", ArquivosDoSubstituto.TextoDaCor(c)))))
                .Save(Arquivo);
        }
    }
}
