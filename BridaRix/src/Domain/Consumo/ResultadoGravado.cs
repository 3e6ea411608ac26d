using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// O que foi gravado quando o consumo de um mapa foi calculado. Fica dentro do mapa, no cadigo.txt: quem olhar o mapa depois
    /// v o resultado inteiro, inclusive o que o sistema fez com cada retalho (pea, Encaixe, material), sem precisar recalcular.
    /// </summary>
    public class ResultadoGravadoDoMapa
    {
        /// <summary>Quando foi calculado, ISO.</summary>
        public string CalculadoEm { get; set; }
        /// <summary>Quem calculou (EXEC_USR_ID do Topsolid).</summary>
        public string CalculadoPor { get; set; }
        /// <summary>Modelo no desenho do Topsolid.</summary>
        public string ModeloNoDesenho { get; set; }
        /// <summary>Tolerncia do PCP usada no clculo, em %.</summary>
        public double ToleranciaPercentual { get; set; }

        /// <summary>O encaixe foi cancelado antes de terminar.</summary>
        public bool Cancelado { get; set; }
        /// <summary>Tempo que o encaixe levou, em segundos.</summary>
        public double Segundos { get; set; }

        /// <summary>Facas agrupadas com uma numerao em comum: cada uma com a sua Quantidade, todas com o Total dessa numerao.</summary>
        public string NumeracaoAgrupada { get; set; }

        /// <summary>Documento de Corte criado no Topsolid para este mapa (OPR_ID).</summary>
        public string DocumentoDeCorte { get; set; }
        /// <summary>Arquivo do encaixe (DXF) gerado para o Documento de Corte.</summary>
        public string ArquivoDoEncaixe { get; set; }
        /// <summary>Pasta onde o documento de corte foi salvo.</summary>
        public string DocumentoDeCorteSalvoEm { get; set; }

        /// <summary>Relatrio completo (lista cada encaixe lado a lado) no cadigo.txt, quando houve um.</summary>
        public string Relatorio { get; set; }

        /// <summary>Identificao deste consumo no histrico do mapa (CalculosDeConsumo.IdPara).</summary>
        public string IdDoHistorico { get; set; }
        /// <summary>Se no houve clculo novo, a partir de qual consumo este mapa foi aproveitado.</summary>
        public string ReaproveitadoDe { get; set; }

        /// <summary>Sobra de encaixes antigos que este novo reaproveitou: cada um com o material, a metragem usada e o alvo da sesso.</summary>
        public List<SobraUsada> SobrasUsadas { get; set; } = new List<SobraUsada>();

        public List<ResultadoGravadoDoMaterial> Materiais { get; set; } = new List<ResultadoGravadoDoMaterial>();
        public List<ResultadoGravadoDaFaca> Facas { get; set; } = new List<ResultadoGravadoDaFaca>();
        public List<string> Avisos { get; set; } = new List<string>();
        public List<ArquivoDeCorteGerado> ArquivosDeCorte { get; set; } = new List<ArquivoDeCorteGerado>();
        /// <summary>Alternativas de obteno de cada material: caixa de escolha na ficha, com retalhos na mo e com comprimento de placa manual.</summary>
        public List<AlternativaDoMaterial> Alternativas { get; set; }

        /// <summary>O encaixe alternativo feito para este material, ou null.</summary>
        public AlternativaDoMaterial AlternativaDe(string codigo)
        {
            // Matching on the trimmed code, ignoring case, returns the first alternative found.
            // Entries that are null, or that have no Material, are skipped.
            return (Alternativas ?? new List<AlternativaDoMaterial>()).FirstOrDefault(a =>
                a?.Material != null && string.Equals((a.Material.Codigo ?? "").Trim(), (codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Retira um material (e as facas dele, e a alternativa dele, e os arquivos de corte dele) deste resultado, para o que
        /// sobrar ser calculado de novo, sem ele.
        /// </summary>
        /// <returns>Os caminhos dos arquivos de corte retirados.</returns>
        public List<string> RetirarMaterial(string codigo, string motivo)
        {
            string cod = (codigo ?? "").Trim();
            // The file paths are collected before the removal, because afterwards the matching
            // entries are no longer in the list.
            var caminhos = (ArquivosDeCorte ?? new List<ArquivoDeCorteGerado>())
                .Where(a => string.Equals((a.Codigo ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Caminho).ToList();
            // Alternativas are left out of this count, so removing only an alternative does not
            // add a warning.
            int antes = (Materiais?.Count ?? 0) + (Facas?.Count ?? 0) + (ArquivosDeCorte?.Count ?? 0);
            Materiais?.RemoveAll(m => string.Equals((m.Codigo ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase));
            Facas?.RemoveAll(f => string.Equals((f.Codigo ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase));
            Alternativas?.RemoveAll(a => string.Equals((a?.Material?.Codigo ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase));
            ArquivosDeCorte?.RemoveAll(a => string.Equals((a.Codigo ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase));
            int depois = (Materiais?.Count ?? 0) + (Facas?.Count ?? 0) + (ArquivosDeCorte?.Count ?? 0);
            // The warning is added only when something was actually removed, so calling this twice
            // for the same code warns only once.
            if (depois != antes)
            {
                if (Avisos == null) Avisos = new List<string>();
                // Only the file names go into the warning, while the method returns the full
                // paths.
                Avisos.Add("Material " + cod + " retirado deste encaixe: " + motivo
                    + (caminhos.Count > 0 ? " (arquivo(s) de corte antigo(s) sem valor: " + string.Join(", ",
                        caminhos.Select(Path.GetFileName)) + ")." : "."));
            }
            return caminhos;
        }
        /// <summary>
        /// Os materiais deste resultado cujas facas nao batem com a grade do mapa: uma numeracao que a grade nao pede, ou pecas
        /// por numeracao (somadas as do estoque) diferentes dos pares pedidos vezes as pecas por par.
        /// </summary>
        public List<string> MateriaisComOutraGrade(MapaDeCorte mapa)
        {
            // Codes are compared ignoring case, so the same material is listed only once even if
            // it has several facas that fail.
            var problematicos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Reposicao, agrupado and personalised-grade maps are never checked and always give an
            // empty list.
            if (mapa == null || MapaDeReposicao.Eh(mapa) || MapaAgrupado.Eh(mapa) || GradePersonalizada.Eh(mapa)) return problematicos.ToList();
            // Grade rows with no pairs are dropped, and repeated numeracoes have their pairs
            // summed into a single entry.
            var pedido = (mapa.Grade ?? new List<ItemDaGrade>()).Where(g => g.Pares > 0).GroupBy(g => g.Numeracao).ToDictionary(g => g.Key, g => g.Sum(x => x.Pares));
            var itens = mapa.ItensDeCorte().ToList();
            foreach (var f in Facas ?? new List<ResultadoGravadoDaFaca>())
            {
                var det = f.Detalhe;
                if (det?.PorNumero == null || det.PorNumero.Count == 0) continue;
                string codigo = (f.Codigo ?? "").Trim();
                var item = itens.FirstOrDefault(i => string.Equals((i.Codigo ?? "").Trim(), codigo, StringComparison.OrdinalIgnoreCase)
                    && string.Equals((i.Faca ?? "").Trim(), (f.Faca ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                foreach (var q in det.PorNumero)
                {
                    // The first numeracao on a faca that the grade does not ask for marks the
                    // material, and the faca needs no further checks.
                    if (!pedido.TryGetValue(q.Numeracao, out int pares)) { problematicos.Add(codigo); break; }
                    // When the item is not on the map or has no PecasPorPar, only the check that
                    // the numeracao exists in the grade applies.
                    if (item == null || !item.PecasPorPar.HasValue) continue;
                    int extras = (det.DoEstoque ?? new List<QuantidadePorNumero>()).Where(e => e.Numeracao == q.Numeracao).Sum(e => e.Direito + e.Esquerdo);
                    // Pieces cut plus pieces from stock must exactly equal pairs times pieces per
                    // pair. Example: 12 pairs with 2 pieces per pair need right + left + stock =
                    // 24.
                    if (q.Direito + q.Esquerdo + extras != pares * item.PecasPorPar.Value) { problematicos.Add(codigo); break; }
                }
            }
            return problematicos.ToList();
        }
        /// <summary>Monta o resultado gravado a partir do que o encaixe deu.</summary>
        public static ResultadoGravadoDoMapa De(ResultadoDoEncaixeDoMapa r, string modelo, double toleranciaPercentual, string usuario, DateTime quando)
        {
            // CalculadoEm is written with the invariant culture, so the stored text does not
            // depend on the machine's regional settings.
            var g = new ResultadoGravadoDoMapa
            {
                CalculadoEm = quando.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                CalculadoPor = usuario,
                ModeloNoDesenho = modelo,
                ToleranciaPercentual = toleranciaPercentual,
                Cancelado = r.Cancelado,
                Segundos = Math.Round(r.Segundos, 1)
            };

            foreach (ResultadoDaFaca f in r.Facas)
                g.Facas.Add(new ResultadoGravadoDaFaca
                {
                    Codigo = f.Item.Codigo,
                    Faca = f.Item.Faca,
                    TipoDePeca = f.Item.TipoDePeca,
                    Pecas = f.Pecas,
                    Camadas = f.Camadas,
                    PecasNecessarias = f.PecasNecessarias,
                    PecasCortadas = f.PecasCortadas,
                    PecasComplemento = f.PecasComplemento,
                    MlComplemento = f.MlComplemento,
                    Detalhe = f.Detalhe,
                    Encaixadas = f.Encaixadas,
                    MlCalculado = f.MlCalculado,
                    MlPcp = f.MlPcp,
                    Unidade = UnidadesDeConsumo.Normalizar(f.Item.Unidade),
                    LarguraMm = f.LarguraMm,
                    Aproveitamento = f.Aproveitamento,
                    Diferenca = f.Diferenca,
                    Situacao = f.Situacao.ToString(),
                    Mensagem = f.Mensagem
                });

            foreach (ResultadoDoMaterial m in r.Materiais)
                g.Materiais.Add(new ResultadoGravadoDoMaterial
                {
                    Codigo = m.Codigo,
                    Material = m.Material,
                    LarguraMm = m.LarguraMm,
                    Camadas = m.Camadas,
                    PecasNecessarias = m.PecasNecessarias,
                    PecasCortadas = m.PecasCortadas,
                    Facas = m.Facas,
                    Pecas = m.Pecas,
                    Encaixadas = m.Encaixadas,
                    MlCalculado = m.MlCalculado,
                    MlPcp = m.MlPcp,
                    Unidade = m.Unidade,
                    ComprimentoMm = m.Encaixe == null ? (double?)null : m.Encaixe.ComprimentoUsadoMm,
                    PecasComplemento = m.PecasComplemento,
                    EncaixadasComplemento = m.EncaixadasComplemento,
                    MlComplemento = m.MlComplemento,
                    ComprimentoComplementoMm = m.Complemento != null && m.Complemento.Resultado.Posicionadas.Count > 0
                        ? (double?)m.Complemento.ComprimentoUsadoMm : null,
                    Aproveitamento = m.Aproveitamento,
                    Diferenca = m.Diferenca,
                    UsarRolo = m.PassouDoLimiteDePlaca,
                    AncoragemMm = m.AncoragemMm,
                    PecasEmRetalhos = m.PecasEmRetalhos,
                    RetalhosUsados = m.Retalhos.Count > 0
                        ? PlacaDeRetalho.Descrever(m.Retalhos.GroupBy(x => x.Parte != null ? x.Parte.Retalho : -x.Numero).Select(grupo => grupo.First().Original), true)
                        : null,
                    RetalhosM2 = Math.Round(m.Retalhos.Sum(x => x.Placa.AreaMm2 * x.Camadas) / 1000000d, 4),
                    EnfestoEmDobra = m.EnfestoEmDobra,
                    PlacasEmDobra = m.PlacasEmDobra?.Count ?? 0,
                    Tentativas = m.Tentativas != null && m.Tentativas.Count > 1 ? m.Tentativas : null,
                    OrdemDaBusca = m.OrdemDaBusca,
                    CriterioDaBusca = m.CriterioDaBusca,
                    ComprimentosDasPlacasEmDobraMm = m.PlacasEmDobra != null && m.PlacasEmDobra.Count > 0
                        ? m.PlacasEmDobra.Select(p => Math.Round(p.Encaixe.ComprimentoUsadoMm, 1)).ToList() : null,
                    Situacao = m.Situacao.ToString(),
                    Mensagem = m.Mensagem
                });

            g.Avisos.AddRange(r.Avisos);
            // The list is copied, and only when it has entries. Otherwise the empty default list
            // stays.
            if (r.SobrasUsadas.Count > 0) g.SobrasUsadas = r.SobrasUsadas.ToList();
            return g;
        }
    }

    /// <summary>Uma faca no encaixe que o sistema calculou, no cadigo.txt do mapa.</summary>
    public class ResultadoGravadoDaFaca
    {
        public string Codigo { get; set; }
        public string Faca { get; set; }
        public string TipoDePeca { get; set; }
        /// <summary>Facas paralelas do mapa: a mesma figura nesta quantidade, de uma vez no encaixe.</summary>
        public int Camadas { get; set; } = 1;
        public int Pecas { get; set; }
        public int PecasNecessarias { get; set; }
        public int PecasCortadas { get; set; }
        /// <summary>Pedao do par acima do que este material tem no PCP: ficou para o complemento feito em seguida.</summary>
        public int PecasComplemento { get; set; }
        public double? MlComplemento { get; set; }
        /// <summary>Como isso se reparte entre os totais das facas que a formam (totais, simetria e miniatura da grade).</summary>
        public DetalheDaFaca Detalhe { get; set; }
        public int Encaixadas { get; set; }
        public double? MlCalculado { get; set; }
        public double MlPcp { get; set; }
        public string Unidade { get; set; }
        public double LarguraMm { get; set; }
        public double? Aproveitamento { get; set; }
        public double? Diferenca { get; set; }
        public string Situacao { get; set; }
        public string Mensagem { get; set; }
        /// <summary>A unidade gravada, ou a que o item tem agora no mapa: encaixe de antes de hoje no gravou a unidade da faca.</summary>
        public string UnidadeNoMapa(MapaDeCorte mapa)
            => UnidadesDeConsumo.Normalizar(Unidade)
               ?? UnidadesDeConsumo.Normalizar(mapa?.ItensDeCorte()
                   .FirstOrDefault(i => i.Faca == Faca && i.Codigo == Codigo)?.Unidade);
    }

    /// <summary>Como as pecas de uma faca se repartem entre os totais das facas do mapa que a formam.</summary>
    public class DetalheDaFaca
    {
        /// <summary>Cortadas de cada lado, no total das camadas.</summary>
        public int CortadasDireito { get; set; }
        public int CortadasEsquerdo { get; set; }
        /// <summary>As cortadas desta faca, repartidas pelas numeraes.</summary>
        public List<QuantidadePorNumero> PorNumero { get; set; } = new List<QuantidadePorNumero>();
        /// <summary>A simetria da faca.</summary>
        public bool Simetrica { get; set; } = true;
        /// <summary>A miniatura da peca, em pontos.</summary>
        public List<double[]> Miniatura { get; set; }
        /// <summary>Peca cujo contorno vai na Miniatura.</summary>
        public string PecaDaMiniatura { get; set; }
        /// <summary>Os furos da miniatura.</summary>
        public List<List<double[]>> MiniaturaFuros { get; set; }
        /// <summary>Pecas por numero que vieram do estoque.</summary>
        public List<QuantidadePorNumero> DoEstoque { get; set; }
        /// <summary>Quantidade por numero (direito, esquerdo) colocada na placa.</summary>
        public List<QuantidadePorNumero> NaPlaca { get; set; }
        /// <summary>
        /// O que a placa tem de pecas por numero: o NaPlaca gravado, ou o PorNumero repartido pelas camadas (ou pelas pecas por
        /// placa, no complemento).
        /// </summary>
        public List<QuantidadePorNumero> PecasNaPlaca(int pecasPorPlaca, int camadas, int pecasComplemento)
        {
            // A recorded NaPlaca takes priority over anything recomputed from PorNumero.
            if (NaPlaca != null && NaPlaca.Count > 0) return NaPlaca;
            var lista = PorNumero ?? new List<QuantidadePorNumero>();
            // Zero or negative camadas are treated as 1 so the division below cannot fail.
            if (camadas <= 0) camadas = 1;
            // With one camada and no complemento, every cut piece is on the single placa, so
            // PorNumero is returned as it is (the same list, not a copy).
            if (camadas == 1 && pecasComplemento == 0) return lista;
            int direito = lista.Sum(p => p.Direito), esquerdo = lista.Sum(p => p.Esquerdo);
            int d, e;
            if (pecasComplemento == 0)
            {
                // Integer division drops whatever does not divide evenly by the number of camadas.
                // Example: 7 right pieces over 2 camadas gives 3 per placa.
                d = CortadasDireito / camadas;
                e = CortadasEsquerdo / camadas;
            }
            else
            {
                // In the complemento case, the pieces per placa are split between right and left
                // in the same proportion as the totals in PorNumero. Example: 10 pieces per placa
                // with 6 right and 4 left gives d = 6 and e = 4. Math.Round uses banker's
                // rounding, so 2.5 becomes 2.
                d = direito + esquerdo == 0 ? 0 : (int)Math.Round((double)pecasPorPlaca * direito / (direito + esquerdo));
                e = Math.Max(0, pecasPorPlaca - d);
            }
            var dn = Repartir(lista.Select(p => p.Direito).ToList(), d);
            var en = Repartir(lista.Select(p => p.Esquerdo).ToList(), e);
            return lista.Select((p, i) => new QuantidadePorNumero { Numeracao = p.Numeracao, Direito = dn[i], Esquerdo = en[i] }).ToList();
        }
        /// <summary>Reparte "total" pelos pesos em inteiros, do maior resto para baixo: sobra uma unidade onde ela mais convm.</summary>
        public static List<int> Repartir(IList<int> pesos, int total)
        {
            var partes = new List<int>(new int[pesos.Count]);
            int soma = pesos.Sum();
            // A zero or negative weight sum, or a total that is not positive, returns all zeros of
            // the same length, so callers can still index the result per numeracao.
            if (soma <= 0 || total <= 0) return partes;
            var restos = new double[pesos.Count];
            int somaBase = 0;
            for (int i = 0; i < pesos.Count; i++)
            {
                // Negative weights count as zero here but are still included in soma, so with
                // mixed signs the parts can add up to less than total even after the remainders
                // are handed out.
                double exato = (double)total * Math.Max(0, pesos[i]) / soma;
                partes[i] = (int)Math.Floor(exato);
                restos[i] = exato - partes[i];
                somaBase += partes[i];
            }
            // Hands the leftover units to the largest fractional remainders first, with ties going
            // to the lower index, so the parts always add up to total when the weights sum to more
            // than zero. Example: weights 1,1,1 and total 4 give exact shares of 1.333 each,
            // floors 1,1,1 and a base of 3. The one unit left goes to index 0, giving 2,1,1.
            foreach (int i in Enumerable.Range(0, pesos.Count).OrderByDescending(j => restos[j]).ThenBy(j => j).Take(Math.Max(0, total - somaBase)))
                partes[i]++;
            return partes;
        }
    }

    public class QuantidadePorNumero
    {
        public int Numeracao { get; set; }
        public int Direito { get; set; }
        public int Esquerdo { get; set; }
    }

    /// <summary>Um material no encaixe que o sistema calculou, no cadigo.txt do mapa.</summary>
    public class ResultadoGravadoDoMaterial
    {
        public string Codigo { get; set; }
        public string Material { get; set; }
        public double LarguraMm { get; set; }
        public int PecasNecessarias { get; set; }
        public int PecasCortadas { get; set; }
        public int Facas { get; set; }
        public int Pecas { get; set; }
        public int Encaixadas { get; set; }
        public double? MlCalculado { get; set; }
        public double MlPcp { get; set; }
        public double? Aproveitamento { get; set; }
        public double? Diferenca { get; set; }
        public double? ComprimentoMm { get; set; }
        public int PecasComplemento { get; set; }
        public int EncaixadasComplemento { get; set; }
        public double? MlComplemento { get; set; }
        public double? ComprimentoComplementoMm { get; set; }
        public bool UsarRolo { get; set; }
        public string Situacao { get; set; }
        public string Mensagem { get; set; }

        /// <summary>
        /// Sobra acrescida em cada ponta da placa. 0 na leitura antiga do cadigo.txt, quando nao havia ancora: entao so o
        /// comprimento do encaixe conta.
        /// </summary>
        public double AncoragemMm { get; set; }

        /// <summary>Comprimento da placa que contem o encaixe, com a ancora em cada ponta.</summary>
        public double PlacaComAncoragemMm(double comprimentoDoEncaixeMm)
            => comprimentoDoEncaixeMm + 2.0 * AncoragemMm;

        // A Unidade, trazida do PCP.
        public string Unidade { get; set; }
        // As pecas deste material que coube em retalho de estoque, e os retalhos que foram baixados (CODIGO x COMPRIMENTO x QUANTIDADE).
        public int PecasEmRetalhos { get; set; }
        public string RetalhosUsados { get; set; }
        /// <summary>Metragem quadrada que este encaixe gasta do estoque: cada retalho vale o que a pea precisou dele (rea aparada na costura), nas camadas deste encaixe - produto de reta, no importa a direo da costura.</summary>
        public double RetalhosM2 { get; set; }

        public bool EnfestoEmDobra { get; set; }
        public int PlacasEmDobra { get; set; }
        /// <summary>Comprimento de cada placa em dobra, em mm.</summary>
        public List<double> ComprimentosDasPlacasEmDobraMm { get; set; }

        public List<TentativaFeita> Tentativas { get; set; }
        /// <summary>Numerao das facas na ordem em que o sistema as experimentou nesta placa (alm do que a grade j pedia).</summary>
        public List<string> OrdemDaBusca { get; set; }
        public int CriterioDaBusca { get; set; }

        /// <summary>Quantas placas este material usa.</summary>
        public int TotalDePlacas => PlacasEmDobra + (ComprimentoMm.HasValue ? 1 : 0);

        /// <summary>A unidade gravada, ou a que o item deste material tem agora no mapa.</summary>
        public string UnidadeNoMapa(MapaDeCorte mapa)
            => UnidadesDeConsumo.Normalizar(Unidade)
               ?? UnidadesDeConsumo.Normalizar(mapa?.ItensDeCorte()
                   .FirstOrDefault(i => string.Equals((i.Codigo ?? "").Trim(), (Codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase))?.Unidade);

        public bool EmMetroQuadrado(MapaDeCorte mapa)
            => UnidadesDeConsumo.EhMetroQuadrado(UnidadeNoMapa(mapa));

        /// <summary>Facas paralelas por placa: entra na metragem calculada.</summary>
        public int Camadas { get; set; } = 1;

        public ResultadoGravadoDoMaterial() { }
    }

    /// <summary>Um arquivo de encaixe (DXF) gerado para o documento de corte do mapa: um por material.</summary>
    public class ArquivoDeCorteGerado
    {
        public string Codigo { get; set; }
        public string Formato { get; set; }
        /// <summary>Maquina de corte do documento de corte.</summary>
        public string Maquina { get; set; }
        public string Caminho { get; set; }

        /// <summary>Encaixe de complemento (o par partido pelo estoque do PCP).</summary>
        public bool Complementar { get; set; }
        /// <summary>A sobra deste encaixe: vira o retalho do PCP.</summary>
        public string Retalho { get; set; }
        public string Dobra { get; set; }
        public bool Alternativa { get; set; }
        /// <summary>Quando este arquivo foi descartado.</summary>
        public string DescartadoEm { get; set; }
        /// <summary>Retalho de estoque que o material aproveitou.</summary>
        public double RetalhoLarguraMm { get; set; }
        public double RetalhoComprimentoMm { get; set; }
        public bool RetalhoBaixadoDoEstoque { get; set; }
        /// <summary>O retalho fisico e a parte dele usada nesta placa.</summary>
        public string RetalhoFisico { get; set; }
        public string RetalhoParte { get; set; }
        public int RetalhoCamadas { get; set; }
        public double RetalhoSobraMm { get; set; }
        /// <summary>Quando a placa foi cortada.</summary>
        public string CortadoEm { get; set; }
        /// <summary>Em que maquina a placa foi cortada.</summary>
        public string CortadoNo { get; set; }
        /// <summary>O QR desta folha.</summary>
        public string QrCode { get; set; }

        public string GeradoEm { get; set; }

        /// <summary>Tempo que esta folha leva na maquina, em segundos.</summary>
        public double? SegundosEstimados { get; set; }

        /// <summary>Tamanho do corte deste material (commonLineLength)</summary>
        public double? CorteMm { get; set; }
        /// <summary>Deslocamento em vazio (deltaTravelLength)</summary>
        public double? DeslocamentoMm { get; set; }
        /// <summary>Inicios de corte (cutEntriesCount)</summary>
        public int? Inicios { get; set; }

        public string IniciadoEm { get; set; }
        public string IniciadoNo { get; set; }

        public ArquivoDeCorteGerado() { }
    }

    /// <summary>Confronto do consumo calculado com o que o PCP consome, metro a metro.</summary>
    public static class ComparacaoComPcp
    {
        /// <summary>Compara o calculado com o PCP dentro da tolerancia; a diferenca sai relativa ao PCP.</summary>
        public static SituacaoDoEncaixe Avaliar(double calculado, double pcp, double toleranciaPercentual, out double? diferenca)
        {
            diferenca = null;
            // A PCP value of zero or less gives NaoAvaliado with diferenca null, which avoids
            // dividing by zero.
            if (pcp <= 0) return SituacaoDoEncaixe.NaoAvaliado;
            double delta = (calculado - pcp) / pcp;                 // (+) a mais no corte, (-) a faltar
            diferenca = delta;
            // The tolerance's sign is ignored. Example: a PCP of 100 with 104 calculated gives
            // delta 0.04, which stays DentroDaTolerancia at 5% and becomes AcimaDoPcp at 3%. A
            // delta exactly on the limit counts as inside.
            double tol = Math.Abs(toleranciaPercentual) / 100.0;
            if (delta > tol) return SituacaoDoEncaixe.AcimaDoPcp;
            if (delta < -tol) return SituacaoDoEncaixe.AbaixoDoPcp;
            return SituacaoDoEncaixe.DentroDaTolerancia;
        }
    }

    /// <summary>Uma alternativa de obteno de um material: o material e as facas do seu encaixe refeito.</summary>
    public class AlternativaDoMaterial
    {
        public ResultadoGravadoDoMaterial Material { get; set; }
        public string CalculadoEm { get; set; }
        public List<ResultadoGravadoDaFaca> Facas { get; set; } = new List<ResultadoGravadoDaFaca>();

        public AlternativaDoMaterial() { }
    }
}
