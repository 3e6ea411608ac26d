/*
 * Loads and saves the naming settings kept as a JSON file in the resolved assets folder, and
 * answers per-numeração questions (CMYK colour, piques code, list of numbers) from them. Reading
 * goes through Obter, which parses the file into loose dictionaries and rebuilds the model field
 * by field, so alternative file shapes such as plain string lists or colour ranges end up in the
 * model's structure. A missing or unreadable file, or one whose root is not a JSON object, falls
 * back to built-in defaults. Every lookup method calls Obter again, so each answer reflects the
 * file as it is on disk at that moment. Salvar writes the whole model back with the same
 * serializer, overwriting the file.
 */
using BridaRix.Application.Interfaces;
using BridaRix.Domain;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace BridaRix
{
    /// <summary>
    /// Holds no fields besides constants, so every instance behaves the same; all state lives in
    /// the JSON file.
    /// </summary>
    public class ConfiguracoesDeNomeacaoService : IConfiguracoesDeNomeacaoService
    {
        /// <summary>
        /// Only the file name; CaminhoArquivo joins it with the assets folder, so Obter and Salvar
        /// target the same file.
        /// </summary>
        private const string NomeArquivo = "configuracoes_nomeacao.json";

        // Elemento reservado para a marca de sentido da peça.
        private const string ElementoSentido = "Sentido";

        /// <summary>
        /// Recomputed on every access from Constants.ResolvedAssetsPath, so if that value changes,
        /// the next read or write uses the new folder.
        /// </summary>
        private string CaminhoArquivo
        {
            get { return Path.Combine(Constants.ResolvedAssetsPath, NomeArquivo); }
        }

        /// <summary>
        /// Exceptions from reading or parsing are caught and replaced by a fresh ValoresPadrao
        /// instance. A file that parses is not merged with the defaults; keys absent from it get
        /// the per-field fallbacks chosen by the Extrair methods, mostly empty lists.
        /// </summary>
        public ConfiguracoesDeNomeacaoModel Obter()
        {
            try
            {
                if (!File.Exists(CaminhoArquivo))
                {
                    return ValoresPadrao();
                }

                string json = File.ReadAllText(CaminhoArquivo);
                ConfiguracoesDeNomeacaoModel resultado = ParsearComMigracao(json);
                // ParsearComMigracao returns null only when the JSON root is not an object, for
                // example a top-level array or a bare string.
                return resultado != null ? resultado : ValoresPadrao();
            }
            catch
            {
                return ValoresPadrao();
            }
        }

        /// <summary>
        /// Creates the assets folder if needed, then serializes the entire model and overwrites the
        /// file. Unlike Obter, I/O and serialization exceptions are not caught here and reach the
        /// caller.
        /// </summary>
        public void Salvar(ConfiguracoesDeNomeacaoModel config)
        {
            string pasta = Constants.ResolvedAssetsPath;
            if (!Directory.Exists(pasta))
            {
                Directory.CreateDirectory(pasta);
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string json = serializer.Serialize(config);
            File.WriteAllText(CaminhoArquivo, json);
        }

        /// <summary>
        /// Exposes the built-in defaults; each call builds new lists, so a caller may edit the
        /// result without affecting later calls.
        /// </summary>
        public ConfiguracoesDeNomeacaoModel ObterValoresPadrao()
        {
            return ValoresPadrao();
        }

        /// <summary>
        /// Resolution order: the active scheme's Cores entry for the number, then the
        /// NumeracaoCores entry, then the literal fallback. Example: if active scheme "A" has no
        /// colour for 30 and NumeracaoCores holds one, that value is returned; with neither,
        /// "100,25,0,0". The default list is resolved first but used only when the scheme gives
        /// nothing.
        /// </summary>
        public string ObterCorCmykPorNumeracao(int numeracao)
        {
            ConfiguracoesDeNomeacaoModel cfg = Obter();

            string padrao = ResolverCorNaLista(cfg.NumeracaoCores, numeracao);

            // An empty or null active name means the built-in system, spelled "Padrão"; that name
            // never selects a user scheme, even one with that name.
            string ativo = string.IsNullOrEmpty(cfg.EsquemaDePiquesAtivo) ? "Padrão" : cfg.EsquemaDePiquesAtivo;
            if (ativo != "Padrão" && cfg.EsquemasDePiques != null)
            {
                // Only the first scheme with the exact, case-sensitive name is consulted; if no
                // scheme has the name, the lookup falls back as if "Padrão" were active.
                EsquemaDePiques esquema = cfg.EsquemasDePiques.FirstOrDefault(es => es != null && es.Nome == ativo);
                if (esquema != null)
                {
                    string daEsquema = ResolverCorNaLista(esquema.Cores, numeracao);
                    if (daEsquema != null)
                    {
                        return daEsquema;
                    }
                }
            }

            return (padrao != null) ? padrao : "100,25,0,0";
        }

        /// <summary>
        /// Returns the colour of the first entry for the number whose colour is non-empty, skipping
        /// blank ones: [{21,""},{21,"X"}] gives "X". A null list or no match gives null, so callers
        /// can tell "not configured" apart from a colour.
        /// </summary>
        private static string ResolverCorNaLista(List<NumeracaoCorConfig> cores, int numeracao)
        {
            if (cores == null)
            {
                return null;
            }

            foreach (NumeracaoCorConfig ncc in cores)
            {
                if (ncc != null && ncc.Numeracao == numeracao && !string.IsNullOrEmpty(ncc.CorCmyk))
                {
                    return ncc.CorCmyk;
                }
            }

            return null;
        }

        /// <summary>
        /// Starts from CodigoDePiques.ObterCodigoVisual. When that returns null, no scheme is
        /// consulted, so a scheme cannot add a code for such a number. Otherwise, a matching code
        /// from the active scheme replaces the default code. It does so only if
        /// CodigoDePiques.CodigoValido accepts it for that scheme's QuantidadeDePosicoes; invalid
        /// or missing entries leave the default code.
        /// </summary>
        public string ObterCodigoPiquesPorNumeracao(int numeracao)
        {
            string sistemaPadrao = CodigoDePiques.ObterCodigoVisual(numeracao);
            if (sistemaPadrao == null)
            {
                return null;
            }

            ConfiguracoesDeNomeacaoModel cfg = Obter();
            string ativo = string.IsNullOrEmpty(cfg.EsquemaDePiquesAtivo) ? "Padrão" : cfg.EsquemaDePiquesAtivo;
            if (ativo != "Padrão" && cfg.EsquemasDePiques != null)
            {
                // The break after the first name match means later schemes with the same name are
                // ignored, as in ObterCorCmykPorNumeracao.
                foreach (EsquemaDePiques esquema in cfg.EsquemasDePiques)
                {
                    if (esquema == null || esquema.Nome != ativo)
                    {
                        continue;
                    }

                    if (esquema.Codigos != null)
                    {
                        foreach (NumeracaoCodigoConfig ncc in esquema.Codigos)
                        {
                            // The first entry for the number that passes validation wins; an
                            // earlier invalid duplicate does not block a later valid one.
                            if (ncc != null && ncc.Numeracao == numeracao
                                            && CodigoDePiques.CodigoValido(ncc.Codigo, esquema.QuantidadeDePosicoes))
                            {
                                return ncc.Codigo;
                            }
                        }
                    }

                    break;
                }
            }

            return sistemaPadrao;
        }

        /// <summary>
        /// With a user scheme active, returns only its entries whose code passes CodigoValido and
        /// whose number lies in 14–47, in file order and with duplicates kept. A matched scheme
        /// with no valid codes yields an empty list rather than the full range. With "Padrão" or an
        /// unmatched name, the result is every number from 14 to 47 inclusive, 34 values.
        /// </summary>
        public IEnumerable<int> ObterNumerosDoEsquemaAtivo()
        {
            ConfiguracoesDeNomeacaoModel cfg = Obter();

            string ativo = string.IsNullOrEmpty(cfg.EsquemaDePiquesAtivo) ? "Padrão" : cfg.EsquemaDePiquesAtivo;
            if (ativo != "Padrão" && cfg.EsquemasDePiques != null)
            {
                foreach (EsquemaDePiques esquema in cfg.EsquemasDePiques)
                {
                    if (esquema == null || esquema.Nome != ativo)
                    {
                        continue;
                    }

                    List<int> numeros = new List<int>();
                    if (esquema.Codigos != null)
                    {
                        foreach (NumeracaoCodigoConfig ncc in esquema.Codigos)
                        {
                            if (ncc != null && CodigoDePiques.CodigoValido(ncc.Codigo, esquema.QuantidadeDePosicoes)
                                            && ncc.Numeracao >= 14
                                            && ncc.Numeracao <= 47)
                            {
                                numeros.Add(ncc.Numeracao);
                            }
                        }
                    }

                    // Returning here means the default range below is reached only when no scheme
                    // matched the active name.
                    return numeros;
                }
            }

            List<int> padrao = new List<int>();
            int n;
            for (n = 14; n <= 47; n++)
            {
                padrao.Add(n);
            }

            return padrao;
        }

        /// <summary>
        /// Deserializes to untyped dictionaries instead of straight into the model, so each field
        /// can accept alternative shapes and fall back on its own when its value has an unexpected
        /// type. Unknown keys are ignored, and Elementos gets "Sentido" appended after extraction.
        /// Malformed JSON throws from DeserializeObject and is handled by Obter's catch.
        /// </summary>
        private ConfiguracoesDeNomeacaoModel ParsearComMigracao(string json)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            object raw = serializer.DeserializeObject(json);

            Dictionary<string, object> dictRaiz = raw as Dictionary<string, object>;
            if (dictRaiz == null)
            {
                return null;
            }

            return new ConfiguracoesDeNomeacaoModel
            {
                Modelos = ExtrairListaDeTexto(dictRaiz, "Modelos"),
                Classes = ExtrairListaDeTexto(dictRaiz, "Classes"),
                Camadas = ExtrairListaDeTexto(dictRaiz, "Camadas"),
                TiposPeca = ExtrairTiposPeca(dictRaiz),
                Elementos = GarantirElementoSentido(ExtrairElementos(dictRaiz)),
                NumeracaoCores = ExtrairNumeracaoCores(dictRaiz),
                FaixasDeProgressaoAtivas = ExtrairFaixasDeProgressaoAtivas(dictRaiz),
                FaixasDeProgressao = ExtrairFaixasDeProgressao(dictRaiz),
                EsquemasDePiques = ExtrairEsquemasDePiques(dictRaiz),
                EsquemaDePiquesAtivo = ExtrairEsquemaDePiquesAtivo(dictRaiz),
                AlturaDaOndaMm = ExtrairDouble(dictRaiz, "AlturaDaOndaMm"),
                RegraDaTagDeNome = ExtrairRegraDaTagDeNome(serializer, dictRaiz)
            };
        }

        /// <summary>
        /// A missing key, a null or an unconvertible value gives 0. InvariantCulture makes a string
        /// value such as "2.5" parse with a dot whatever the machine's culture; numeric JSON values
        /// convert directly.
        /// </summary>
        private static double ExtrairDouble(Dictionary<string, object> raiz, string chave)
        {
            object raw;
            if (!raiz.TryGetValue(chave, out raw) || raw == null)
            {
                return 0d;
            }

            try
            {
                return System.Convert.ToDouble(raw, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0d;
            }
        }

        /// <summary>
        /// Requires the key to hold a JSON object; any other value, or an exception from
        /// ConvertToType, yields null.
        /// </summary>
        private static RegraDaTagDeNome ExtrairRegraDaTagDeNome(JavaScriptSerializer serializer, Dictionary<string, object> raiz)
        {
            object raw;
            if (!raiz.TryGetValue("RegraDaTagDeNome", out raw) || !(raw is Dictionary<string, object>))
            {
                return null;
            }

            try
            {
                return serializer.ConvertToType<RegraDaTagDeNome>(raw);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A missing, null or empty value becomes "Padrão", so the parsed model carries a non-empty
        /// active name.
        /// </summary>
        private string ExtrairEsquemaDePiquesAtivo(Dictionary<string, object> raiz)
        {
            if (!raiz.ContainsKey("EsquemaDePiquesAtivo") || raiz["EsquemaDePiquesAtivo"] == null)
            {
                return "Padrão";
            }

            string nomeAtivo = Texto(raiz["EsquemaDePiquesAtivo"]);
            return string.IsNullOrEmpty(nomeAtivo) ? "Padrão" : nomeAtivo;
        }

        /// <summary>
        /// Builds each scheme from a JSON object and skips non-object items; a missing or non-array
        /// key gives an empty list. Codigos and Cores are initialized to lists even when absent, so
        /// parsed schemes never hold null there. Within each list, non-object entries are dropped
        /// and a missing Numeracao becomes 0.
        /// </summary>
        private List<EsquemaDePiques> ExtrairEsquemasDePiques(Dictionary<string, object> raiz)
        {
            List<EsquemaDePiques> resultado = new List<EsquemaDePiques>();

            if (!raiz.ContainsKey("EsquemasDePiques") || raiz["EsquemasDePiques"] == null)
            {
                return resultado;
            }

            object[] items = raiz["EsquemasDePiques"] as object[];
            if (items == null)
            {
                return resultado;
            }

            foreach (object item in items)
            {
                Dictionary<string, object> dict = item as Dictionary<string, object>;
                if (dict == null)
                {
                    continue;
                }

                // A missing, unconvertible or out-of-range value is replaced by 6, because it
                // arrives as 0 or falls outside 3–12: 2 becomes 6, 12 stays 12, 13 becomes 6.
                // CodigoValido later checks codes against this value.
                int quantidade = dict.ContainsKey("QuantidadeDePosicoes") ? ConverterParaInt(dict, "QuantidadeDePosicoes") : 0;
                if (quantidade < 3 || quantidade > 12)
                {
                    quantidade = 6;
                }

                EsquemaDePiques esquema = new EsquemaDePiques
                {
                    Nome = dict.ContainsKey("Nome") ? Texto(dict["Nome"]) : null,
                    Codigos = new List<NumeracaoCodigoConfig>(),
                    Cores = new List<NumeracaoCorConfig>(),
                    QuantidadeDePosicoes = quantidade
                };

                object[] codigosArr = dict.ContainsKey("Codigos") ? dict["Codigos"] as object[] : null;
                if (codigosArr != null)
                {
                    foreach (object codigoItem in codigosArr)
                    {
                        Dictionary<string, object> codigoDict = codigoItem as Dictionary<string, object>;
                        if (codigoDict != null)
                        {
                            esquema.Codigos.Add(new NumeracaoCodigoConfig
                            {
                                Numeracao = ConverterParaInt(codigoDict, "Numeracao"),
                                Codigo = codigoDict.ContainsKey("Codigo") ? Texto(codigoDict["Codigo"]) : null
                            });
                        }
                    }
                }

                object[] coresArr = dict.ContainsKey("Cores") ? dict["Cores"] as object[] : null;
                if (coresArr != null)
                {
                    foreach (object corItem in coresArr)
                    {
                        Dictionary<string, object> corDict = corItem as Dictionary<string, object>;
                        if (corDict != null)
                        {
                            esquema.Cores.Add(new NumeracaoCorConfig
                            {
                                Numeracao = ConverterParaInt(corDict, "Numeracao"),
                                CorCmyk = corDict.ContainsKey("CorCmyk") ? Texto(corDict["CorCmyk"]) : null
                            });
                        }
                    }
                }

                resultado.Add(esquema);
            }

            return resultado;
        }

        /// <summary>
        /// An absent or null key yields the default ["Completa"]. A key holding an empty array or a
        /// non-array value yields an empty list, so a saved empty selection stays empty.
        /// </summary>
        private List<string> ExtrairFaixasDeProgressaoAtivas(Dictionary<string, object> raiz)
        {
            if (!raiz.ContainsKey("FaixasDeProgressaoAtivas") || raiz["FaixasDeProgressaoAtivas"] == null)
            {
                return new List<string> { "Completa" };
            }

            return ExtrairListaDeTexto(raiz, "FaixasDeProgressaoAtivas");
        }

        /// <summary>
        /// Absent, null or non-array values give a copy of the defaults, while an empty array gives
        /// an empty list. Items are taken as they are, and missing bounds become 0.
        /// </summary>
        private List<FaixaDeProgressao> ExtrairFaixasDeProgressao(Dictionary<string, object> raiz)
        {
            if (!raiz.ContainsKey("FaixasDeProgressao") || raiz["FaixasDeProgressao"] == null)
            {
                return ClonarFaixasPadrao();
            }

            object[] items = raiz["FaixasDeProgressao"] as object[];
            if (items == null)
            {
                return ClonarFaixasPadrao();
            }

            List<FaixaDeProgressao> resultado = new List<FaixaDeProgressao>();
            foreach (object item in items)
            {
                Dictionary<string, object> dict = item as Dictionary<string, object>;
                if (dict == null)
                {
                    continue;
                }

                resultado.Add(new FaixaDeProgressao
                {
                    Nome = dict.ContainsKey("Nome") ? Texto(dict["Nome"]) : null,
                    NumeroMin = ConverterParaInt(dict, "NumeroMin"),
                    NumeroMax = ConverterParaInt(dict, "NumeroMax")
                });
            }

            return resultado;
        }

        /// <summary>
        /// Builds new FaixaDeProgressao objects from FaixaDeProgressao.Todas, so edits made to a
        /// loaded or default model change only the copies, not the objects in Todas.
        /// </summary>
        private List<FaixaDeProgressao> ClonarFaixasPadrao()
        {
            return FaixaDeProgressao.Todas.Select(f => new FaixaDeProgressao
            {
                Nome = f.Nome,
                NumeroMin = f.NumeroMin,
                NumeroMax = f.NumeroMax
            }).ToList();
        }

        /// <summary>
        /// Returns an empty list for a missing, null or non-array value. Each non-null item goes
        /// through ToString, so numbers in the array become text and null entries are dropped.
        /// </summary>
        private List<string> ExtrairListaDeTexto(Dictionary<string, object> raiz, string chave)
        {
            List<string> resultado = new List<string>();

            if (!raiz.ContainsKey(chave) || raiz[chave] == null)
            {
                return resultado;
            }

            object[] items = raiz[chave] as object[];
            if (items == null)
            {
                return resultado;
            }

            foreach (object item in items)
            {
                if (item != null)
                {
                    resultado.Add(item.ToString());
                }
            }

            return resultado;
        }

        /// <summary>
        /// Accepts two shapes, chosen by looking only at the first item: objects with Nome and
        /// Camada, or plain strings. For strings, every type gets the same layer: the Camada of the
        /// Elementos entry named "Contorno" if the file has one, otherwise "Escala". Example:
        /// ["Gaspea","Forro"] with Elementos [{Nome:"Contorno",Camada:"Corte"}] yields both with
        /// Camada "Corte".
        /// </summary>
        private List<TipoPecaConfig> ExtrairTiposPeca(Dictionary<string, object> raiz)
        {
            List<TipoPecaConfig> resultado = new List<TipoPecaConfig>();

            if (!raiz.ContainsKey("TiposPeca") || raiz["TiposPeca"] == null)
            {
                return resultado;
            }

            object[] items = raiz["TiposPeca"] as object[];
            if (items == null || items.Length == 0)
            {
                return resultado;
            }

            // In this object branch, any item that is not an object is skipped by the cast below.
            if (items[0] is Dictionary<string, object>)
            {
                foreach (object item in items)
                {
                    Dictionary<string, object> dict = item as Dictionary<string, object>;
                    if (dict == null)
                    {
                        continue;
                    }

                    resultado.Add(new TipoPecaConfig
                    {
                        Nome = dict.ContainsKey("Nome") ? Texto(dict["Nome"]) : null,
                        Camada = dict.ContainsKey("Camada") ? Texto(dict["Camada"]) : null
                    });
                }
            }
            else
            {
                string camadaPadrao = AcharCamadaAntigaDoContorno(raiz) ?? "Escala";
                foreach (object item in items)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    resultado.Add(new TipoPecaConfig
                    {
                        Nome = item.ToString(),
                        Camada = camadaPadrao
                    });
                }
            }

            return resultado;
        }

        /// <summary>
        /// Scans Elementos in its object form for the first entry named exactly "Contorno" that has
        /// a Camada key. Plain-string Elementos never match, so the result is null and the caller
        /// uses "Escala".
        /// </summary>
        private string AcharCamadaAntigaDoContorno(Dictionary<string, object> raiz)
        {
            if (!raiz.ContainsKey("Elementos") || raiz["Elementos"] == null)
            {
                return null;
            }

            object[] items = raiz["Elementos"] as object[];
            if (items == null)
            {
                return null;
            }

            foreach (object item in items)
            {
                Dictionary<string, object> dict = item as Dictionary<string, object>;
                if (dict != null && dict.ContainsKey("Nome") && Texto(dict["Nome"]) == "Contorno" && dict.ContainsKey("Camada"))
                {
                    return Texto(dict["Camada"]);
                }
            }

            return null;
        }

        /// <summary>
        /// Compares case-insensitively, so a "sentido" already present prevents a second entry. The
        /// list passed in is changed in place and returned: ["Contorno","Furo"] becomes
        /// ["Contorno","Furo","Sentido"].
        /// </summary>
        private static List<string> GarantirElementoSentido(List<string> elementos)
        {
            // Só inclui "Sentido" se já houver qualquer elemento salvo.
            if (elementos != null && elementos.Count > 0)
            {
                bool jaTem = elementos.Any(e => string.Equals(e, ElementoSentido, StringComparison.OrdinalIgnoreCase));
                if (!jaTem)
                {
                    elementos.Add(ElementoSentido);
                }
            }

            return elementos;
        }

        /// <summary>
        /// Reduces Elementos to names whether they are stored as objects with Nome or as plain
        /// strings; the first item decides the branch. In the object branch, entries without a
        /// non-empty Nome are dropped, and their Camada is read separately by
        /// AcharCamadaAntigaDoContorno.
        /// </summary>
        private List<string> ExtrairElementos(Dictionary<string, object> raiz)
        {
            List<string> resultado = new List<string>();

            if (!raiz.ContainsKey("Elementos") || raiz["Elementos"] == null)
            {
                return resultado;
            }

            object[] items = raiz["Elementos"] as object[];
            if (items == null || items.Length == 0)
            {
                return resultado;
            }

            if (items[0] is Dictionary<string, object>)
            {
                foreach (object item in items)
                {
                    Dictionary<string, object> dict = item as Dictionary<string, object>;
                    if (dict != null && dict.ContainsKey("Nome"))
                    {
                        string nome = Texto(dict["Nome"]);
                        if (!string.IsNullOrEmpty(nome))
                        {
                            resultado.Add(nome);
                        }
                    }
                }
            }
            else
            {
                foreach (object item in items)
                {
                    if (item != null)
                    {
                        resultado.Add(item.ToString());
                    }
                }
            }

            return resultado;
        }

        /// <summary>
        /// NumeracaoCores comes in two shapes, detected by whether the first item has NumeracaoMin.
        /// Range entries are expanded into one entry per number: {NumeracaoMin:14, NumeracaoMax:16,
        /// CorCmyk:C} yields 14, 15 and 16, each with C, and a Min greater than Max yields nothing.
        /// Otherwise each object is taken as a single Numeracao/CorCmyk pair.
        /// </summary>
        private List<NumeracaoCorConfig> ExtrairNumeracaoCores(Dictionary<string, object> raiz)
        {
            List<NumeracaoCorConfig> resultado = new List<NumeracaoCorConfig>();

            if (!raiz.ContainsKey("NumeracaoCores") || raiz["NumeracaoCores"] == null)
            {
                return resultado;
            }

            object[] items = raiz["NumeracaoCores"] as object[];
            if (items == null || items.Length == 0)
            {
                return resultado;
            }

            Dictionary<string, object> primeiroDict = items[0] as Dictionary<string, object>;
            // Only the first item is inspected. In the range shape, a later item lacking both
            // bounds converts each to 0 and adds one entry for number 0.
            bool eFormatoNovo = primeiroDict != null && primeiroDict.ContainsKey("NumeracaoMin");

            if (eFormatoNovo)
            {
                foreach (object item in items)
                {
                    Dictionary<string, object> dict = item as Dictionary<string, object>;
                    if (dict != null)
                    {
                        int numeracaoMin = ConverterParaInt(dict, "NumeracaoMin");
                        int numeracaoMax = ConverterParaInt(dict, "NumeracaoMax");
                        string cmyk = dict.ContainsKey("CorCmyk") ? Texto(dict["CorCmyk"]) : null;
                        for (int n = numeracaoMin; n <= numeracaoMax; n++)
                        {
                            resultado.Add(new NumeracaoCorConfig
                            {
                                Numeracao = n,
                                CorCmyk = cmyk
                            });
                        }
                    }
                }
            }
            else
            {
                foreach (object item in items)
                {
                    Dictionary<string, object> dict = item as Dictionary<string, object>;
                    if (dict != null)
                    {
                        resultado.Add(new NumeracaoCorConfig
                        {
                            Numeracao = ConverterParaInt(dict, "Numeracao"),
                            CorCmyk = dict.ContainsKey("CorCmyk") ? Texto(dict["CorCmyk"]) : null
                        });
                    }
                }
            }

            return resultado;
        }

        /// <summary>
        /// ToString that passes null through; used for every text field read from the parsed
        /// dictionaries.
        /// </summary>
        private string Texto(object valor)
        {
            return valor == null ? null : valor.ToString();
        }

        /// <summary>
        /// A missing key, a null, or a value Convert.ToInt32 cannot handle (non-numeric text,
        /// overflow) gives 0. Fractional numbers round to the nearest integer, halves to even: 14.5
        /// gives 14 and 15.5 gives 16.
        /// </summary>
        private int ConverterParaInt(Dictionary<string, object> dict, string chave)
        {
            if (!dict.ContainsKey(chave) || dict[chave] == null)
            {
                return 0;
            }

            try
            {
                return System.Convert.ToInt32(dict[chave]);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Builds a new model on each call. Elementos includes ElementoSentido, as
        /// GarantirElementoSentido would add on load. NumeracaoCores covers each number from 14 to
        /// 47 once, the same range ObterNumerosDoEsquemaAtivo returns for "Padrão". There are no
        /// user schemes, so the active name is "Padrão", and AlturaDaOndaMm and RegraDaTagDeNome
        /// are not assigned here.
        /// </summary>
        private ConfiguracoesDeNomeacaoModel ValoresPadrao()
        {
            return new ConfiguracoesDeNomeacaoModel
            {
                Modelos = new List<string>(),
                Classes = new List<string>{ "Acabamento", "Decoracao", "Estrutural", "Interna", "Reforco" },
                TiposPeca = new List<TipoPecaConfig>
                {
                    new TipoPecaConfig { Nome = "Gaspea", Camada = "Escala" },
                    new TipoPecaConfig { Nome = "Lingua", Camada = "Escala" },
                    new TipoPecaConfig { Nome = "Vista", Camada = "Escala" },
                    new TipoPecaConfig { Nome = "Contraforte", Camada = "Escala" },
                    new TipoPecaConfig { Nome = "Palmilha", Camada = "Escala" },
                    new TipoPecaConfig { Nome = "Entressola", Camada = "Escala" },
                    new TipoPecaConfig { Nome = "Solado", Camada = "Escala" },
                    new TipoPecaConfig { Nome = "Cadarco", Camada = "Escala" },
                    new TipoPecaConfig { Nome = "Ilhoses", Camada = "Escala" },
                    new TipoPecaConfig { Nome = "Forro", Camada = "Escala" },
                    new TipoPecaConfig { Nome = "Biqueira", Camada = "Escala" },
                    new TipoPecaConfig { Nome = "Calcanhar", Camada = "Escala" }
                },
                Camadas = new List<string> { "Escala", "Costuras", "Ferramental de Alta-Frequencia", "Silkscreen", "Tecnica" },
                Elementos = new List<string>
                {
                    "Contorno",
                    "Furo",
                    "Costura",
                    "Pino Gabarito",
                    "Pino-Mola",
                    "Logo",
                    "Relevo",
                    "Depressao",
                    "AreaPintura",
                    "Logomarca",
                    "Corte",
                    "Vinco",
                    "Dobras",
                    ElementoSentido
                },
                NumeracaoCores = new List<NumeracaoCorConfig>
                {
                    new NumeracaoCorConfig { Numeracao = 14, CorCmyk = "20,15,0,12" },
                    new NumeracaoCorConfig { Numeracao = 15, CorCmyk = "41,26,0,14" },
                    new NumeracaoCorConfig { Numeracao = 16, CorCmyk = "23,12,0,13" },
                    new NumeracaoCorConfig { Numeracao = 17, CorCmyk = "45,18,0,15" },
                    new NumeracaoCorConfig { Numeracao = 18, CorCmyk = "26,8,0,14" },
                    new NumeracaoCorConfig { Numeracao = 19, CorCmyk = "49,9,0,15" },
                    new NumeracaoCorConfig { Numeracao = 20, CorCmyk = "29,2,0,14" },
                    new NumeracaoCorConfig { Numeracao = 21, CorCmyk = "53,0,2,15" },
                    new NumeracaoCorConfig { Numeracao = 22, CorCmyk = "32,0,5,15" },
                    new NumeracaoCorConfig { Numeracao = 23, CorCmyk = "57,0,16,16" },
                    new NumeracaoCorConfig { Numeracao = 24, CorCmyk = "36,0,14,16" },
                    new NumeracaoCorConfig { Numeracao = 25, CorCmyk = "61,0,31,16" },
                    new NumeracaoCorConfig { Numeracao = 26, CorCmyk = "39,0,24,16" },
                    new NumeracaoCorConfig { Numeracao = 27, CorCmyk = "66,0,48,16" },
                    new NumeracaoCorConfig { Numeracao = 28, CorCmyk = "43,0,36,17" },
                    new NumeracaoCorConfig { Numeracao = 29, CorCmyk = "70,0,67,16" },
                    new NumeracaoCorConfig { Numeracao = 30, CorCmyk = "44,0,47,17" },
                    new NumeracaoCorConfig { Numeracao = 31, CorCmyk = "61,0,75,16" },
                    new NumeracaoCorConfig { Numeracao = 32, CorCmyk = "36,0,51,17" },
                    new NumeracaoCorConfig { Numeracao = 33, CorCmyk = "47,0,80,16" },
                    new NumeracaoCorConfig { Numeracao = 34, CorCmyk = "26,0,55,18" },
                    new NumeracaoCorConfig { Numeracao = 35, CorCmyk = "30,0,82,18" },
                    new NumeracaoCorConfig { Numeracao = 36, CorCmyk = "15,0,60,18" },
                    new NumeracaoCorConfig { Numeracao = 37, CorCmyk = "11,0,83,20" },
                    new NumeracaoCorConfig { Numeracao = 38, CorCmyk = "1,0,64,18" },
                    new NumeracaoCorConfig { Numeracao = 39, CorCmyk = "0,8,84,23" },
                    new NumeracaoCorConfig { Numeracao = 40, CorCmyk = "0,14,69,18" },
                    new NumeracaoCorConfig { Numeracao = 41, CorCmyk = "0,27,85,26" },
                    new NumeracaoCorConfig { Numeracao = 42, CorCmyk = "0,32,73,18" },
                    new NumeracaoCorConfig { Numeracao = 43, CorCmyk = "0,47,86,28" },
                    new NumeracaoCorConfig { Numeracao = 44, CorCmyk = "0,51,78,18" },
                    new NumeracaoCorConfig { Numeracao = 45, CorCmyk = "0,67,87,31" },
                    new NumeracaoCorConfig { Numeracao = 46, CorCmyk = "0,70,79,21" },
                    new NumeracaoCorConfig { Numeracao = 47, CorCmyk = "0,88,88,34" }
                },
                FaixasDeProgressaoAtivas = new List<string>{"Completa"},
                FaixasDeProgressao = ClonarFaixasPadrao(),
                EsquemasDePiques = new List<EsquemaDePiques>(),
                EsquemaDePiquesAtivo = "Padrão"
            };
        }
    }
}
