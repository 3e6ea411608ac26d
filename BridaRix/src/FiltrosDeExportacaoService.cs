/*
 * Loads, saves and copies the export filter settings kept as JSON in the assets folder. Obter
 * reads the file with JavaScriptSerializer, passes each filter through Normalizar to fill missing
 * lists and defaults, then drops filters without a name. A missing file, a null result or any
 * exception gives the built-in defaults from ValoresPadrao. Salvar writes the model back
 * unchanged, and Clonar copies a filter through a JSON round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;

namespace BridaRix
{
    public class FiltrosDeExportacaoService : IFiltrosDeExportacaoService
    {
        const string NomeArquivo = "filtros_exportacao.json";

        /// <summary>
        /// Colors are four comma-separated CMYK components. Preto is the fallback that Normalizar
        /// gives to rules and classes with a blank color.
        /// </summary>
        const string Preto = "0,0,0,100";
        const string Vermelho = "0,100,100,0";
        const string Azul = "100,100,0,0";
        const string Verde = "100,0,100,0";
        const string Amarelo = "0,0,100,0";
        const string Ciano = "100,0,0,0";
        const string Magenta = "0,100,0,0";

        /// <summary>
        /// This is recomputed on every access rather than cached.
        /// </summary>
        string CaminhoArquivo => Path.Combine(Constants.ResolvedAssetsPath, NomeArquivo);

        public ConfiguracoesDeExportacaoModel Obter()
        {
            try
            {
                if (!File.Exists(CaminhoArquivo))
                    return ValoresPadrao();

                var json = File.ReadAllText(CaminhoArquivo);
                var serializer = new JavaScriptSerializer();
                var config = serializer.Deserialize<ConfiguracoesDeExportacaoModel>(json);
                if (config == null || config.Filtros == null)
                    return ValoresPadrao();

                // Normalizar returns early on null entries, so nulls survive this loop and are
                // removed by the next line.
                foreach (var filtro in config.Filtros)
                    Normalizar(filtro);
                // This can leave Filtros empty without falling back to defaults. For example, a
                // file holding [null, {Nome:""}] yields an empty list, and FiltroAtivo is left as
                // read.
                config.Filtros.RemoveAll(f => f == null || string.IsNullOrWhiteSpace(f.Nome));
                return config;
            }
            catch
            {
                // Malformed JSON or an unreadable file gives defaults in memory only; the file on
                // disk is left as it was.
                return ValoresPadrao();
            }
        }

        /// <summary>
        /// Nothing is normalized here, and IO errors propagate to the caller, unlike in Obter.
        /// </summary>
        public void Salvar(ConfiguracoesDeExportacaoModel config)
        {
            var serializer = new JavaScriptSerializer();
            var json = serializer.Serialize(config);
            File.WriteAllText(CaminhoArquivo, json);
        }

        /// <summary>
        /// The serialize-then-deserialize pass means the clone shares no lists or rule objects with
        /// the source.
        /// </summary>
        public FiltroDeExportacao Clonar(FiltroDeExportacao filtro)
        {
            if (filtro == null)
                return null;

            var serializer = new JavaScriptSerializer();
            var json = serializer.Serialize(filtro);
            var clone = serializer.Deserialize<FiltroDeExportacao>(json);
            Normalizar(clone);
            return clone;
        }

        /// <summary>
        /// Lists start empty rather than null, so callers can Add to them directly. A blank nome is
        /// accepted here, but Obter would drop such a filter after a save.
        /// </summary>
        public FiltroDeExportacao CriarFiltroVazio(string nome)
        {
            return new FiltroDeExportacao
            {
                Nome = nome,
                Formato = "DXF",
                ToleranciaMm = 0.1,
                TextosComo = "Converter em curvas",
                Elementos = new List<RegraDeElemento>(),
                Diametros = new List<CorPorDiametro>(),
                Classes = new List<CorPorClasse>()
            };
        }

        /// <summary>
        /// This mutates the filter in place.
        /// </summary>
        static void Normalizar(FiltroDeExportacao filtro)
        {
            if (filtro == null)
                return;

            if (filtro.Elementos == null)
                filtro.Elementos = new List<RegraDeElemento>();
            if (filtro.Diametros == null)
                filtro.Diametros = new List<CorPorDiametro>();
            if (filtro.Classes == null)
                filtro.Classes = new List<CorPorClasse>();

            // Nameless classes are removed before the loop, so the loop never dereferences null.
            filtro.Classes.RemoveAll(c => c == null || string.IsNullOrWhiteSpace(c.Classe));
            foreach (var c in filtro.Classes)
            {
                if (string.IsNullOrWhiteSpace(c.CorCmyk))
                    c.CorCmyk = Preto;
            }

            if (string.IsNullOrWhiteSpace(filtro.Formato))
                filtro.Formato = "DXF";
            // A tolerance of 0 or -2, for example, becomes 0.1.
            if (filtro.ToleranciaMm <= 0)
                filtro.ToleranciaMm = 0.1;
            // Any value other than the exact string, including one that differs only in letter
            // case, becomes "Converter em curvas".
            if (filtro.TextosComo != "Manter como texto")
                filtro.TextosComo = "Converter em curvas";

            filtro.Elementos.RemoveAll(r => r == null || string.IsNullOrWhiteSpace(r.Elemento));
            // Diameters of zero or less are dropped rather than corrected.
            filtro.Diametros.RemoveAll(d => d == null || d.DiametroMm <= 0);

            foreach (var r in filtro.Elementos)
            {
                if (string.IsNullOrWhiteSpace(r.ModoCor))
                    r.ModoCor = "Cor fixa";
                if (string.IsNullOrWhiteSpace(r.CorCmyk))
                    r.CorCmyk = Preto;
            }
        }

        /// <summary>
        /// This builds one filter, "Gbos", and makes it the active one; diameters 1 to 6 mm each
        /// map to a different color.
        /// </summary>
        ConfiguracoesDeExportacaoModel ValoresPadrao()
        {
            var gbos = CriarFiltroVazio("Gbos");
            gbos.Elementos.Add(new RegraDeElemento { Elemento = "Contorno", Exportar = true, ModoCor = "Cor fixa", CorCmyk = Preto });
            gbos.Elementos.Add(new RegraDeElemento { Elemento = "Furo", Exportar = true, ModoCor = "Por diâmetro", CorCmyk = Preto });
            gbos.Elementos.Add(new RegraDeElemento { Elemento = "TagNomeGbos", Exportar = false, ModoCor = "Cor fixa", CorCmyk = Magenta });
            gbos.Classes.Add(new CorPorClasse { Classe = "Gbos-Corte", CorCmyk = Preto });
            gbos.Diametros.Add(new CorPorDiametro { DiametroMm = 1, CorCmyk = Vermelho });
            gbos.Diametros.Add(new CorPorDiametro { DiametroMm = 2, CorCmyk = Azul });
            gbos.Diametros.Add(new CorPorDiametro { DiametroMm = 3, CorCmyk = Verde });
            gbos.Diametros.Add(new CorPorDiametro { DiametroMm = 4, CorCmyk = Amarelo });
            gbos.Diametros.Add(new CorPorDiametro { DiametroMm = 5, CorCmyk = Ciano });
            gbos.Diametros.Add(new CorPorDiametro { DiametroMm = 6, CorCmyk = Magenta });

            return new ConfiguracoesDeExportacaoModel
            {
                Filtros = new List<FiltroDeExportacao> { gbos },
                FiltroAtivo = gbos.Nome
            };
        }
    }
}
