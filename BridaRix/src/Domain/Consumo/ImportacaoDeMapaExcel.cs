using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Lê os "Mapas de Corte" que o PCP monta no Excel - uma aba por mapa, o formulário
    /// em linhas e colunas.
    ///
    /// Não é o endereçamento fixo do extrato: o modelo é o mesmo, mas cada coluna tem a
    /// largura que o seu conteúdo pediu na hora ("Código" na coluna 1, na outra pode
    /// estar na 3). Por isso a leitura pelo RÓTULO - acha o "Código" numa linha e usa o
    /// que está nas colunas dele para baixo, o que quer que o PCP tenha colocado lá -
    /// em vez de um mapa fixo de célula.
    /// </summary>
    public static class ImportacaoDeMapaExcel
    {
        public static List<MapaImportado> Ler(string caminhoXlsx)
        {
            var saida = new List<MapaImportado>();

            // Each tab can produce several maps, and they come back in the order the tabs are
            // read.
            foreach (var aba in PlanilhaXlsx.Ler(caminhoXlsx))
                saida.AddRange(LerAba(aba));

            return saida;
        }

        public class MapaImportado
        {
            public MapaDeCorte Mapa { get; set; }
            public List<string> Avisos { get; } = new List<string>();
            public string Aba { get; set; }
            public int LinhaInicial { get; set; }
        }

        // ------------------------------------------------------------------
        // Uma aba -> um ou mais mapas. Um mapa começa onde aparece uma "Data Corte -".
        // ------------------------------------------------------------------

        private static List<MapaImportado> LerAba(PlanilhaXlsx.Aba aba)
        {
            var saida = new List<MapaImportado>();

            var linhas = aba.Linhas.OrderBy(l => l.Key)
                                   .ToList();

            MapaImportado atual = null;
            string numeroDoMapa = null, sufixoDoMapa = null;
            Dictionary<int, int> colunaDoTamanho = null;
            ColunasDosItens colunasDosItens = null;
            ItemDoMapa ultimoItem = null;
            var observacoes = new List<string>();

            // Setting atual to null makes repeated calls do nothing. So "Data de Emissão", a new
            // "Data Corte" and the end of the tab can all close the same map safely.
            Action fechar = () =>
            {
                if (atual == null) return;

                // The number is formatted only when the map closes, because "Mapa" may come after
                // the other fields.
                atual.Mapa.Mapa = FormatarNumero(numeroDoMapa, sufixoDoMapa);
                if (observacoes.Count > 0) atual.Mapa.Observacoes = string.Join(Environment.NewLine, observacoes);
                if (string.IsNullOrWhiteSpace(numeroDoMapa)) atual.Avisos.Add("Número do mapa não encontrado.");
                if (atual.Mapa.Grade.Count == 0) atual.Avisos.Add("Grade (tamanhos/pares) não encontrada.");
                if (atual.Mapa.Itens.Count == 0) atual.Avisos.Add("Nenhum material encontrado.");

                saida.Add(atual);
                atual = null;
            };

            for (int i = 0; i < linhas.Count; i++)
            {
                var celulas = linhas[i].Value;

                // Linha com "Data Corte -" abre um mapa novo.
                if (TemRotulo(celulas, "Data Corte"))
                {
                    fechar();

                    atual = new MapaImportado { Aba = aba.Nome, LinhaInicial = linhas[i].Key, Mapa = new MapaDeCorte() };
                    numeroDoMapa = null; sufixoDoMapa = null;
                    colunaDoTamanho = null; colunasDosItens = null; ultimoItem = null;
                    // Each map gets its own list of notes, so notes from one map never reach the
                    // next.
                    observacoes = new List<string>();

                    // O setor vem na primeira célula da linha, antes do rótulo, quando ela
                    // não é ela mesma um rótulo.
                    var antes = celulas.Values.FirstOrDefault();
                    // The first cell is the sector only when it is not itself a label such as
                    // "Data Corte -".
                    if (antes != null && !EhRotulo(antes.Texto))
                        atual.Mapa.Setor = antes.Texto.Trim();

                    atual.Mapa.DataCorte = DataDoExcel(ValorDepois(celulas, "Data Corte"));
                    // Marca can also come on a later row of its own, which then replaces this
                    // value.
                    atual.Mapa.Marca     = ValorDepois(celulas, "Marca") ?? atual.Mapa.Marca;

                    continue;
                }

                // Rows before the first "Data Corte" are not part of any map.
                if (atual == null) continue;

                // "Data de Emissão" fecha o bloco do mapa; a aba pode ter mais de um.
                if (TemRotulo(celulas, "Data de Emissão")) { fechar(); continue; }

                if (TemRotulo(celulas, "Produto"))
                    atual.Mapa.Produto = Normalizar(ValorDepois(celulas, "Produto"));

                if (TemRotulo(celulas, "Marca"))
                    atual.Mapa.Marca = ValorDepois(celulas, "Marca");

                if (TemRotulo(celulas, "Mapa"))
                {
                    // The number and the suffix come in the two cells after "Mapa", for example
                    // 613689 and 28.
                    var partes = ValoresDepois(celulas, "Mapa", 2);
                    numeroDoMapa  = partes.Count > 0 ? partes[0] : null;
                    sufixoDoMapa  = partes.Count > 1 ? partes[1] : null;
                }

                if (TemRotulo(celulas, "Talão Nº") || TemRotulo(celulas, "Talão"))
                    atual.Mapa.Talao = FormatarMilhar(ValorDepois(celulas, "Talão Nº") ?? ValorDepois(celulas, "Talão"));

                foreach (var rotulo in RotulosDeComponentes)
                {
                    var valor = ValorDepois(celulas, rotulo);
                    if (TemRotulo(celulas, rotulo) && !string.IsNullOrWhiteSpace(valor))
                        observacoes.Add(rotulo + ": " + valor.Trim());
                }
                if (TemRotulo(celulas, "Obs."))
                {
                    var ob = ValorDepois(celulas, "Obs.");
                    if (!string.IsNullOrWhiteSpace(ob))
                        observacoes.Insert(0, "Obs.: " + ob.Trim());
                }

                // Número de cima, pares de baixo.
                if (TextoNaPrimeira(celulas, "Tamanho"))
                {
                    colunaDoTamanho = new Dictionary<int, int>();
                    foreach (var c in celulas.Values)
                    {
                        // Only integers from 10 to 60 count as sizes. Other numbers in the header
                        // row are ignored.
                        if (int.TryParse(c.Texto.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
                            && n >= 10 && n <= 60)
                        {
                            colunaDoTamanho[c.Coluna] = n;
                            continue;
                        }

                        // Numerações agrupadas numa célula ("26/27", "27 a 31"): a coluna fica
                        // com a primeira numeração e o grupo é guardado no mapa.
                        var juntos = VerificacaoDoMapa.Numeros(c.Texto);
                        // The pattern accepts only two-digit sizes joined by "/" or "-", or "NN a
                        // NN". The column takes the first size, so "27 a 31" lands on 27.
                        if (juntos.Count > 1 && Regex.IsMatch(c.Texto.Trim(), @"^\d{2}(\s*[/\-]\s*\d{2})+$|^\d{2}\s+a\s+\d{2}$"))
                        {
                            colunaDoTamanho[c.Coluna] = juntos[0];
                            (atual.Mapa.GruposDoPcp ?? (atual.Mapa.GruposDoPcp = new List<string>()))
                                .Add(string.Join("/", juntos));
                        }
                    }
                    // This runs once per "Tamanho" row, over every group collected so far in this
                    // map.
                    AgrupamentoDoPcp(atual);
                    continue;
                }

                // A "Pares" row before any "Tamanho" row is skipped, because there are no columns
                // to match it against.
                if (TextoNaPrimeira(celulas, "Pares") && colunaDoTamanho != null)
                {
                    LerPares(celulas, colunaDoTamanho, atual);
                    continue;
                }

                // Cabeçalho dos itens.
                if (TextoNaPrimeira(celulas, "Código"))
                {
                    colunasDosItens = ColunasDosItens.De(celulas);
                    continue;
                }

                // Once the "Código" header has been seen, every other row is treated as a material
                // row until the map closes.
                if (colunasDosItens != null)
                    ultimoItem = LerItem(celulas, colunasDosItens, ultimoItem, atual);
            }

            // This saves the last map of the tab even when no "Data de Emissão" follows it.
            fechar();

            return saida;
        }

        // ------------------------------------------------------------------
        // Pares: soma por tamanho. O Excel guarda "Pares" com o total no fim.
        // ------------------------------------------------------------------

        // Quando o PCP deslocou os pares uma coluna à direita, eles são lidos de volta na
        // coluna do tamanho certo e o mapa registra o ajuste.
        private static void LerPares(SortedDictionary<int, PlanilhaXlsx.Celula> celulas,
                                     Dictionary<int, int> colunaDoTamanho,
                                     MapaImportado atual)
        {
            // Skip(1) drops the first cell, which holds the "Pares" label itself.
            var itens = celulas.Values.Skip(1)
                .Select(c => new { c.Coluna, Numero = Numero(c.Texto) })
                .Where(x => x.Numero.HasValue)
                .ToList();

            if (itens.Count == 0) return;

            // O último número é o total do mapa, quando bate com a soma dos anteriores.
            int? total = null;
            // Despite its name, "primeiro" is the last number in the row. It is taken as the total
            // only when it equals the sum of all the numbers before it. For example, pairs 10, 20,
            // 30 followed by 60 give a sum of 60, so the total is 60 and the 60 is removed from
            // the pairs. With a single number there is no total.
            var primeiro = itens[itens.Count - 1];
            double soma = itens.Take(itens.Count - 1).Sum(x => x.Numero.Value);
            // The 0.5 tolerance absorbs decimals the spreadsheet stores in the cells. If the last
            // number does not match, every number stays a pair and a warning is added below.
            if (itens.Count > 1 && Math.Abs(soma - primeiro.Numero.Value) < 0.5)
            {
                total = (int)Math.Round(primeiro.Numero.Value);
                itens.RemoveAt(itens.Count - 1);
            }

            // Correção da grade deslocada: exige que o total esteja numa coluna de tamanho,
            // logo depois do último par, e que cada par tenha tamanho na coluna seguinte;
            // quando não acontece não mexe em nada.
            int deslocamento = 0;
            // The shift applies only when all three conditions hold. The total sits in a size
            // column, the last pair is in the column right before the total, and each pair has a
            // size one column to its right. For example, with sizes 33, 34 and 35 in columns 2, 3
            // and 4, pairs in columns 1–2 and the total in 3 are read as sizes 33–34.
            if (total.HasValue && itens.Count > 0 && colunaDoTamanho.ContainsKey(primeiro.Coluna)
                && itens[itens.Count - 1].Coluna == primeiro.Coluna - 1
                && itens.All(p => colunaDoTamanho.ContainsKey(p.Coluna + 1)))
            {
                deslocamento = 1;
                // These are read before the loop so the note can show both ranges. The corrected
                // range is guaranteed by the conditions above; the read range may start or end in
                // a column with no size, which shows as "?".
                string tamanhoLido = colunaDoTamanho.TryGetValue(itens[0].Coluna, out int lidoInicio)
                    ? lidoInicio.ToString(CultureInfo.InvariantCulture) : "?";
                string tamanhoLidoFim = colunaDoTamanho.TryGetValue(itens[itens.Count - 1].Coluna, out int lidoFim)
                    ? lidoFim.ToString(CultureInfo.InvariantCulture) : "?";
                int tamanhoCerto = colunaDoTamanho[itens[0].Coluna + 1];
                string nota = $"Grade corrigida na importação: o Excel do PCP trouxe os pares deslocados uma coluna " +
                              $"(vinham como {tamanhoLido}-{tamanhoLidoFim}); " +
                              $"foram lidos como {tamanhoCerto}-{colunaDoTamanho[itens[itens.Count - 1].Coluna + 1]}. Confira com o mapa impresso.";
                atual.Mapa.AjusteDaGradeNaImportacao = nota;
                atual.Avisos.Add(nota);
            }

            foreach (var it in itens)
            {
                // With deslocamento at 1, each pair is looked up one column to the right. A column
                // with no size yields a warning instead of a grid line.
                if (!colunaDoTamanho.TryGetValue(it.Coluna + deslocamento, out int tamanho))
                {
                    atual.Avisos.Add($"Pares ({it.Numero.Value}) numa coluna sem tamanho no cabeçalho - ignorado. Confira a grade.");
                    continue;
                }

                int pares = (int)Math.Round(it.Numero.Value);
                // Sizes with zero pairs (after rounding) are left out of the grid. The total stays
                // as the spreadsheet reported it.
                if (pares > 0)
                    atual.Mapa.Grade.Add(new ItemDaGrade { Numeracao = tamanho, Pares = pares });
            }

            // This is stored even when null, so the map keeps no total from an earlier "Pares"
            // row.
            atual.Mapa.TotalDeParesDoPcp = total;
            if (!total.HasValue)
                atual.Avisos.Add("Total de pares não identificado na linha \"Pares\" - confira a grade.");
            else if (total.Value != atual.Mapa.TotalDePares())
                atual.Avisos.Add($"Total de pares do mapa ({total}) diferente da soma da grade ({atual.Mapa.TotalDePares()}).");
        }

        // O PCP às vezes agrupa a numeração no Excel do mapa ("36/37", "38/39"...). Se os
        // grupos são regulares, o mapa passa a usar esse agrupamento; senão fica um aviso
        // para conferir o agrupamento antes do encaixe.
        private static void AgrupamentoDoPcp(MapaImportado atual)
        {
            var grupos = VerificacaoDoMapa.GruposDoPcp(atual.Mapa);
            if (grupos.Count == 0) return;

            int tamanho = grupos[0].Length;

            // Regular = até 4 numerações consecutivas por grupo, todos do mesmo tamanho e
            // alinhados a partir do início do primeiro grupo.
            bool regular = tamanho <= 4
                && grupos.All(g => g.Length == tamanho && g[g.Length - 1] - g[0] == tamanho - 1)
                && grupos.Select(g => ((g[0] - grupos[0][0]) % tamanho + tamanho) % tamanho)
                         .All(r => r == 0);

            if (regular)
            {
                atual.Mapa.AgrupamentoDaNumeracao = tamanho;
                atual.Mapa.InicioDoAgrupamento    = grupos[0][0];
                atual.Avisos.Add("Numeração agrupada pelo PCP: " +
                    string.Join(" · ", grupos.Select(g => string.Join("/", g))) + " - o mapa usa esse agrupamento.");
            }
            else
            {
                atual.Avisos.Add("Numeração agrupada pelo PCP de forma irregular (" +
                    string.Join(" · ", grupos.Select(g => string.Join("/", g))) + ") - confira o agrupamento do mapa antes do encaixe.");
            }
        }

        // ------------------------------------------------------------------
        // Item: linha de código. Faca sem "NX1" fica sem peças por par e gera aviso.
        // ------------------------------------------------------------------

        private static ItemDoMapa LerItem(SortedDictionary<int, PlanilhaXlsx.Celula> celulas,
                                          ColunasDosItens colunas,
                                          ItemDoMapa anterior,
                                          MapaImportado atual)
        {
            string codigo = Texto(celulas, colunas.Codigo);

            if (string.IsNullOrWhiteSpace(codigo))
            {
                // A row with no code continues the previous material's name, but only when the
                // material cell is the only cell in the row. Otherwise the row is ignored and the
                // previous item carries on.
                if (anterior != null && !string.IsNullOrWhiteSpace(Texto(celulas, colunas.Material)) && celulas.Count == 1)
                    anterior.Material = (anterior.Material + " " + Texto(celulas, colunas.Material).Trim()).Trim();
                return anterior;
            }

            // The die is the first non-empty text between the "Faca" and "Consumo" columns. With
            // no "Faca" column (-1), nothing matches and the item has no die.
            var faca = celulas.Values
                .Where(c => c.Coluna >= colunas.Faca && c.Coluna < colunas.Consumo && colunas.Faca >= 0)
                .Select(c => c.Texto.Trim())
                .FirstOrDefault(t => t.Length > 0);

            var numerosDoEspaco = celulas.Values.Where(c => c.Coluna >= colunas.Consumo);
            double? consumo = null;
            string unidade = null;
            // The first cell from the "Consumo" column onward that parses as a number is the
            // consumption. The unit is the first non-empty cell after that, never a cell before
            // the number.
            foreach (var c in numerosDoEspaco)
                if (!consumo.HasValue) consumo = Numero(c.Texto);
                else if (unidade == null && c.Texto.Trim().Length > 0) unidade = c.Texto.Trim();

            var item = new ItemDoMapa
            {
                Codigo       = codigo.Trim(),
                Material     = Normalizar(Texto(celulas, colunas.Material)),
                Faca         = string.IsNullOrWhiteSpace(faca) ? null : Normalizar(faca),
                ConsumoPcp   = consumo ?? 0,
                Unidade      = UnidadesDeConsumo.Normalizar(unidade)
            };

            item.PecasPorPar = LeituraDeFaca.PecasPorPar(item.Faca);

            if (!consumo.HasValue) atual.Avisos.Add($"{item.Codigo} {item.Material}: consumo não encontrado.");
            if (string.IsNullOrEmpty(item.Unidade)) atual.Avisos.Add($"{item.Codigo} {item.Material}: unidade não encontrada.");
            if (item.Faca != null && item.PecasPorPar == null)
                atual.Avisos.Add($"{item.Faca}: sem \"NX1\" na faca - informe as peças por par no mapa.");

            atual.Mapa.Itens.Add(item);
            return item;
        }

        private class ColunasDosItens
        {
            public int Codigo, Material, Faca, Consumo;

            public static ColunasDosItens De(SortedDictionary<int, PlanilhaXlsx.Celula> cabecalho)
            {
                // This matches the start of the header text, so "Consumo/Par" still counts as
                // "Consumo". The leftmost match wins, and a missing header gives -1.
                Func<string, int> coluna = nome => cabecalho.Values
                    .Where(c => c.Texto.Trim().StartsWith(nome, StringComparison.OrdinalIgnoreCase))
                    .Select(c => c.Coluna)
                    .DefaultIfEmpty(-1).First();

                return new ColunasDosItens
                {
                    Codigo   = coluna("Código"),
                    Material = coluna("Material"),
                    Faca     = coluna("Faca"),
                    Consumo  = coluna("Consumo")
                };
            }
        }

        // ------------------------------------------------------------------
        // Rótulos e valores.
        // ------------------------------------------------------------------

        // Rótulos com texto depois viram observações do mapa (palmilha, solado...).
        private static readonly string[] RotulosDeComponentes =
            { "Palmilha", "Solado", "Frequência/Silk", "Traseira", "Língua", "Transfer Palmilha" };

        private static bool EhRotulo(string texto)
        {
            if (texto == null) return false;
            var t = texto.TrimEnd();
            // Any cell whose text ends in "-" counts as a label. This sets both the map's sector
            // detection and the point where ValoresDepois stops.
            return t.EndsWith("-");
        }

        // A célula casa com o rótulo só quando é o nome exato seguido de "-" ("Marca -"),
        // para "Mapa" não casar com outras células que começam igual.
        private static bool Casa(string texto, string rotulo)
        {
            string t = (texto ?? "").Trim();
            if (!t.EndsWith("-"))
                return false;

            t = t.Substring(0, t.Length - 1).Trim();
            return string.Equals(t, rotulo, StringComparison.OrdinalIgnoreCase);
        }

        private static bool TemRotulo(SortedDictionary<int, PlanilhaXlsx.Celula> celulas, string rotulo)
            => celulas.Values.Any(c => Casa(c.Texto, rotulo));

        private static bool TextoNaPrimeira(SortedDictionary<int, PlanilhaXlsx.Celula> celulas, string texto)
        {
            var c = celulas.Values.FirstOrDefault();
            return c != null && string.Equals(c.Texto.Trim(), texto, StringComparison.OrdinalIgnoreCase);
        }

        private static string ValorDepois(SortedDictionary<int, PlanilhaXlsx.Celula> celulas, string rotulo)
        {
            var valores = ValoresDepois(celulas, rotulo, 1);
            return valores.Count > 0 ? valores[0] : null;
        }

        /// <summary>
        /// Os valores das células não vazias depois do rótulo, parando no próximo rótulo - o
        /// rótulo "Mapa" traz o número e o sufixo em duas células.
        /// </summary>
        private static List<string> ValoresDepois(SortedDictionary<int, PlanilhaXlsx.Celula> celulas, string rotulo, int quantas)
        {
            var saida = new List<string>();
            bool passou = false;

            foreach (var c in celulas.Values)
            {
                // The label cell is skipped itself. Values start at the next cell, in column
                // order.
                if (!passou) { passou = Casa(c.Texto, rotulo); continue; }

                // Reading stops at the next label, so "Marca -" on the same row never gives its
                // value to the one before it.
                if (EhRotulo(c.Texto)) break;
                if (c.Texto.Trim().Length == 0) continue;
                saida.Add(c.Texto.Trim());
                if (saida.Count >= quantas) break;
            }

            return saida;
        }

        private static string Texto(SortedDictionary<int, PlanilhaXlsx.Celula> celulas, int coluna)
            => coluna >= 0 && celulas.TryGetValue(coluna, out var c) ? c.Texto : null;

        private static double? Numero(string texto)
        {
            string t = (texto ?? "").Trim();

            // Invariant culture is tried first, so "1.5" reads as 1.5. "1,5" fails there and is
            // read as pt-BR, giving 1.5.
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double valor)) return valor;
            if (double.TryParse(t, NumberStyles.Float, new CultureInfo("pt-BR"), out valor)) return valor;

            return null;
        }

        // Formata o número no padrão 000.000 e separa o sufixo com "/" como vem na
        // impressão ("613.689/28").
        public static string FormatarNumero(string numero, string sufixo)
        {
            string nro = FormatarMilhar(numero);

            return string.IsNullOrWhiteSpace(sufixo) ? nro : nro + "/" + sufixo.Trim();
        }

        // Números de registro gravados como número pelo PCP chegam sem o separador dos
        // milhares ("600011"); no mapa impresso vem 600.011.
        public static string FormatarMilhar(string numero)
        {
            string texto = (numero ?? "").Trim();

            if (!long.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out long valor) || valor < 0)
                return texto;

            // Padding to six digits always leaves at least three digits before the dot. For
            // example, 600011 becomes "600.011" and 5 becomes "000.005". Longer numbers keep every
            // digit before the last three. Non-numeric or negative text comes back trimmed but
            // otherwise unchanged.
            string bruto = valor.ToString("000000", CultureInfo.InvariantCulture);

            return bruto.Substring(0, bruto.Length - 3) + "." + bruto.Substring(bruto.Length - 3);
        }

        /// <summary>
        /// Aceita o que o Excel mandou - serial de data ("46239") ou "dd/MM/yyyy" - e
        /// devolve sempre yyyy-MM-dd, que não depende da culture.
        /// </summary>
        private static string DataDoExcel(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return null;

            // Only numbers between 20000 and 80000 are treated as serial dates. Other numbers fall
            // through to the text formats and may end up null.
            if (double.TryParse(valor.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double serial)
                && serial > 20000 && serial < 80000)
            {
                // Serial do Excel: dias contados a partir de 1899-12-30.
                return new DateTime(1899, 12, 30).AddDays(Math.Floor(serial)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            if (DateTime.TryParseExact(valor.Trim(), new[] { "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime data))
                return data.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            return null;
        }

        // Textos que chegam com espaços repetidos ficam com um espaço só.
        private static string Normalizar(string texto)
            => texto == null ? null : Regex.Replace(texto.Trim(), @"\s{2,}", " ");
    }
}
