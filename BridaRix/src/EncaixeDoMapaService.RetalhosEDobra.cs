using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BrineZo.Application;
using BrineZo.Domain;
using BrineZo.Domain.Geometria;
using BridaRix.Application;
using BridaRix.Domain.Consumo;

namespace BridaRix
{
    /// <summary>
    /// Encaixe dos materiais de corte do mapa de consumo: rolo, retalhos e placas de dobra.
    /// </summary>
    public partial class EncaixeDoMapaService
    {
        /// <summary>
        /// Divide o enfesto em dobra que passou do limite de placa: cada placa do tamanho do limite
        /// recebe o que couber e o restante vai para a próxima. Quando o encaixe do restante couber
        /// numa placa, é ele que volta; null se esse encaixe não vier ou as tentativas acabarem.
        /// </summary>
        private static ResultadoEncaixeEmFaixa DividirEmPlacasDeDobra(
            Pedido pedido,
            List<PecaParaEncaixe> pecas,
            ResultadoEncaixeEmFaixa original,
            MaterialDeCorte material,
            ConfiguracaoDeNesting config,
            ServicoDeNfp servicoNfp,
            string rotuloMaterial,
            string codigo,
            double ancoragemMm,
            Dictionary<PecaParaEncaixe, OrigemDaCopia> origens,
            IProgress<string> progresso,
            CancellationToken cancelamento,
            double? limitePlacaMm,
            List<EncaixeEmRetalho> placas,
            out bool cancelado)
        {
            cancelado = false;
            // Every plate is cut at exactly the plate limit in length and at the material's full
            // width; only the pieces change between passes.
            var placaInteira = new PlacaDeRetalho
            {
                Codigo = codigo,
                LarguraMm = material.LarguraMm,
                ComprimentoMm = pedido.LimiteDePlacaMm
            };
            var restantes = pecas;

            pedido.Registro?.Linha(string.Format("enfesto em dobra do material {0}: placa de {1:0} mm passa do limite de {2:0} mm - dividindo em placas",
                codigo, original.ComprimentoUsadoMm, pedido.LimiteDePlacaMm));

            // Each pass either adds one plate to the list or returns; the attempt cap stops the
            // loop when the pieces never run out.
            for (int pacote = 0; pacote < MaximoSemMelhoraNaBusca && restantes.Count > 0; pacote++)
            {
                // A primeira placa sai do enfesto em dobra já encaixado; a partir da segunda, o
                // restante é encaixado de novo e, se couber numa placa, termina ali.
                if (pacote > 0)
                {
                    var abriuOutra = EncaixarProducao(pedido, restantes, material, config, servicoNfp,
                        string.Format("{0} · enfesto em dobra · placa {1}", rotuloMaterial, placas.Count + 1),
                        string.Format("{0} · placa {1}", codigo, placas.Count + 1),
                        origens, progresso, cancelamento, "após a placa em dobra", limitePlacaMm);
                    // A null re-nesting of the remainder gives up on the whole split, leaving
                    // whatever plates were already added in the caller's list.
                    if (abriuOutra == null)
                    {
                        return null;
                    }
                    if (abriuOutra.Resultado.Cancelado)
                    {
                        cancelado = true;
                        return abriuOutra;
                    }
                    // The remainder ends here only if it fits one plate with both anchorages; e.g.
                    // 1800 mm used plus 2 × 20 mm anchorage against a 2000 mm limit gives 1840 mm
                    // and returns it, otherwise the loop cuts another full plate from it.
                    if (abriuOutra.ComprimentoUsadoMm + 2 * ancoragemMm <= pedido.LimiteDePlacaMm)
                    {
                        return abriuOutra;
                    }
                }

                var usadasEmDobra = new List<EncaixeEmRetalho>();
                bool abortado;
                var naoCouberam = EncaixarEmRetalhos(pedido, restantes,
                    new List<PlacaDeRetalho> { placaInteira }, config, servicoNfp,
                    rotuloMaterial + " · enfesto em dobra", codigo, ancoragemMm, progresso,
                    cancelamento, usadasEmDobra, out abortado, "placa");
                // On cancellation the original folded spread is handed back with the flag set, so
                // the caller keeps a complete result.
                if (abortado)
                {
                    cancelado = true;
                    return original;
                }
                // If not even one piece fits a full plate, splitting gets nowhere: the list is
                // emptied so no partial plates survive and the original spread is kept.
                if (usadasEmDobra.Count == 0)
                {
                    placas.Clear();
                    return original;
                }

                // Only the first entry is taken because a single plate was offered to the remnant
                // nesting.
                usadasEmDobra[0].Dobra = true;
                usadasEmDobra[0].Numero = placas.Count + 1;
                placas.Add(usadasEmDobra[0]);
                // The next pass works only with what did not fit this plate.
                restantes = naoCouberam;
            }

            // Reached when the attempts run out with pieces still left over, or when the pieces
            // fit the plates exactly.
            return null;
        }

        /// <summary>
        /// Aproveitamento dos retalhos usados: o que as peças cobrem da área das placas.
        /// Null se a área das placas é zero.
        /// </summary>
        private static double? AproveitamentoDosRetalhos(List<EncaixeEmRetalho> usados)
        {
            var usado = usados.Sum(u => u.Placa.AreaMm2);
            // Ratio of piece area to plate area, with each plate counted once regardless of
            // layers; e.g. 0.6 m² of pieces on 0.8 m² of plates gives 75%.
            return usado <= 0 ? (double?)null : usados.Sum(u => u.Encaixe.AreaDasPecasMm2) / usado;
        }

        private static string TextoDosRetalhos(List<PlacaDeRetalho> informados, List<EncaixeEmRetalho> usados,
            int noRolo, double ancoragemMm)
        {
            if (usados.Count == 0)
            {
                return string.Format(" Retalhos: nenhuma peça coube nas {0} placa(s) informada(s) ({1}",
                    informados.Count, PlacaDeRetalho.Descrever(informados, true))
                    + (ancoragemMm > 0
                        ? ", descontando " + ancoragemMm.ToString("0.#", PtBr) + " mm de ancoragem " + "em cada ponta"
                        : "")
                    + ") - tudo no rolo.";
            }

            int pecas = usados.Sum(u => u.Encaixe.Resultado.Posicionadas.Count);
            double? aproveitamento = AproveitamentoDosRetalhos(usados);
            // Unlike the efficiency figure, square metres count every layer, so a 1 m² plate cut
            // in 3 layers adds 3 m².
            double m2 = usados.Sum(u => u.Placa.AreaMm2 * u.Camadas) / 1_000_000.0;
            // Plates cut from the same remnant share one Retalho number and collapse to one
            // remnant; plates with no part key on the negated plate number, so each counts on its
            // own and never clashes with the positive remnant numbers.
            var usadosNasPlacas = usados
                .GroupBy(u => u.Parte != null ? u.Parte.Retalho : -u.Numero)
                .Select(g => g.First().Original).ToList();
            return string.Format(" Retalhos: {0} cópia(s) em {1} de {2} retalho(s) ({3}, {4} m²",
                    pecas.ToString("N0", PtBr), usadosNasPlacas.Count, informados.Count,
                    PlacaDeRetalho.Descrever(usadosNasPlacas, true),
                    m2.ToString("0.000", PtBr))
                + (aproveitamento.HasValue ? ", aproveitamento " + aproveitamento.Value.ToString("0.0%", PtBr) : "")
                + ")"
                + (noRolo > 0
                    ? "; " + noRolo.ToString("N0", PtBr) + " peça(s) não couberam e foram para o rolo (o consumo calculado é só o do rolo)."
                    : " - nada no rolo.");
        }

        /// <summary>
        /// Texto das partes quando o retalho virou mais de uma placa: de que retalho cada
        /// placa saiu, de que tamanho e quanto volta.
        /// </summary>
        private static string TextoDasPlacasDosRetalhos(List<EncaixeEmRetalho> usados, int camadas)
        {
            // Only plates that carry a remnant part are listed; whole-plate entries are left out
            // of this text.
            var porRetalho = usados.Where(u => u.Parte != null)
                .GroupBy(u => u.Parte.Retalho).ToList();
            if (porRetalho.Count == 0)
            {
                return "";
            }

            return " " + string.Join(" ", porRetalho.Select(g =>
            {
                var primeira = g.First().Parte;
                string placas = string.Join(" + ", g.Select(u => string.Format(
                    "{0} {1} camada(s) de {2} mm",
                    u.Rotulo, u.Camadas, u.Placa.ComprimentoMm.ToString("0", PtBr))));
                return string.Format("Retalho {0} ({1}): cortar ", g.Key, primeira.Original.Medidas)
                    + placas
                    + (primeira.SobraMm > 0
                        ? "; sobra " + primeira.SobraMm.ToString("0", PtBr)
                          + " mm volta ao almoxarifado."
                        : "; o resto não dá placa (refugo).");
            }));
        }

        private static List<PecaParaEncaixe> EncaixarRetalhosPelaDemanda(
            Pedido pedido,
            List<PecaParaEncaixe> pecas, List<PlacaDeRetalho> retalhos,
            int camadas, ConfiguracaoDeNesting config, ServicoDeNfp servicoNfp,
            string rotuloMaterial, string codigo, double ancoragemMm,
            IProgress<string> progresso, CancellationToken cancelamento,
            List<EncaixeEmRetalho> usados, out bool cancelado)
        {
            cancelado = false;
            // At least one layer, so the division that sizes each plate never divides by zero.
            camadas = Math.Max(1, camadas);
            var restantes = new List<PecaParaEncaixe>(pecas);
            // A plate limit of zero or below means no limit.
            double limite = pedido.LimiteDePlacaMm > 0 ? pedido.LimiteDePlacaMm : double.MaxValue;
            // A placa tem que ter as duas ancoragens e mais 50 mm.
            double minimaDaPlaca = 2 * ancoragemMm + 50;

            for (int i = 0; i < retalhos.Count && restantes.Count > 0 && !cancelado; i++)
            {
                var retalho = retalhos[i];
                double restante = retalho.ComprimentoMm;
                var pedacos = new List<EncaixeEmRetalho>();

                // Um retalho pode dar várias placas: cada encaixe gasta parte dele e o que sobra
                // serve para a próxima placa.
                for (int encaixeNoRetalho = 0;
                     encaixeNoRetalho < PecasDeUmEncaixePequeno && restantes.Count > 0; encaixeNoRetalho++)
                {
                    // Each plate is stacked in layers, so its length is the remnant left divided
                    // by the layer count, capped at the limit; e.g. 3000 mm left, 2 layers, 2000
                    // mm limit gives 1500 mm.
                    double paraAFaixa = Math.Min(limite, Math.Floor(restante / camadas));
                    // A piece shorter than both anchorages plus 50 mm cannot take a plate; what is
                    // left of this remnant is weighed later as leftover.
                    if (paraAFaixa < minimaDaPlaca)
                    {
                        break;
                    }

                    var partedoRetalho = new ParteDeRetalho
                    {
                        Codigo = retalho.Codigo,
                        LarguraMm = retalho.LarguraMm,
                        ComprimentoMm = paraAFaixa,
                        Quantidade = 1,
                        Observacao = retalho.Observacao,
                        Local = retalho.Local,
                        Original = retalho,
                        Retalho = i + 1,
                        Camadas = camadas
                    };

                    var encaixados = new List<EncaixeEmRetalho>();
                    bool abortado;
                    List<PecaParaEncaixe> restantesAposRetalho = EncaixarEmRetalhos(pedido, restantes,
                        new List<PlacaDeRetalho> { partedoRetalho }, config, servicoNfp, rotuloMaterial, codigo,
                        ancoragemMm, progresso, cancelamento, encaixados, out abortado, "retalho");
                    // Nothing fit: stop on this remnant and pass on any cancellation; the pieces
                    // stay as they were.
                    if (encaixados.Count == 0)
                    {
                        cancelado = abortado;
                        break;
                    }

                    var usado = encaixados[0];
                    // The highest Y reached by any placed piece, plus the end anchorage, is the
                    // length the plate really needs.
                    double cima = ExtremoNoComprimento(usado.Encaixe.Resultado) + ancoragemMm;
                    // A placa do almoxarifado é o comprimento do encaixe (até fechar 10 mm, para o
                    // aparo sair em medida redonda) e o resto do retalho volta para ser usado depois.
                    double aparada = Math.Min(paraAFaixa, Math.Max(minimaDaPlaca, Math.Ceiling(cima / 10.0) * 10));
                    Aparar(usado, aparada);
                    usado.Numero = usados.Count + 1;
                    usados.Add(usado);
                    pedacos.Add(usado);

                    // Each layer uses the trimmed length, so the remnant loses that length times
                    // the number of layers.
                    restante -= aparada * camadas;
                    restantes = restantesAposRetalho;
                    pedido.Registro?.Linha(string.Format(
                        "    retalho {0} ({1}): placa {2} de {3:0} mm × {4} camada(s), resta {5:0} mm do retalho",
                        i + 1, retalho.Medidas, usado.Rotulo, aparada, camadas, restante));

                    // A cancelled run still records the plate it produced before the loop stops.
                    if (abortado)
                    {
                        cancelado = true;
                        break;
                    }
                }

                // As partes do mesmo retalho (uma por placa) levam qual parte de quantas e o que
                // volta para o almoxarifado.
                double sobraDoRetalho = restante >= SobraMinimaDoRetalhoMm ? Math.Floor(restante) : 0;
                // Numbering runs only once the loop ends, because the total count of parts is not
                // known until then.
                for (int p = 0; p < pedacos.Count; p++)
                {
                    pedacos[p].Parte.Parte = p + 1;
                    pedacos[p].Parte.Partes = pedacos.Count;
                    pedacos[p].Parte.SobraMm = sobraDoRetalho;
                }
            }

            return restantes;
        }

        private static double ExtremoNoComprimento(ResultadoNesting resultado)
        {
            // Starts at zero, so an empty result or pieces lying entirely below zero give 0.
            double cima = 0;
            foreach (var posicionada in resultado.Posicionadas)
            {
                foreach (var ponto in posicionada.Peca.Contorno
                    .Rotacionar(posicionada.AnguloGraus).Deslocar(posicionada.DeltaX, posicionada.DeltaY).Pontos)
                {
                    if (ponto.Y > cima)
                    {
                        cima = ponto.Y;
                    }
                }
            }
            return cima;
        }

        /// <summary>
        /// Aparo do almoxarifado: a placa fica com o comprimento informado
        /// e o aproveitamento é recalculado sobre ela.
        /// </summary>
        private static void Aparar(EncaixeEmRetalho usado, double comprimentoMm)
        {
            // Plate, strip and used length are all kept at the same trimmed length so later
            // reports agree.
            usado.Placa.ComprimentoMm = comprimentoMm;
            usado.Encaixe.Faixa = new RetanguloChapa(usado.Placa.LarguraMm, comprimentoMm);
            usado.Encaixe.ComprimentoUsadoMm = comprimentoMm;
            double area = usado.Placa.LarguraMm * comprimentoMm;
            // A zero-area plate gives 0% efficiency rather than dividing by zero.
            usado.Encaixe.Aproveitamento = area > 0 ? usado.Encaixe.AreaDasPecasMm2 / area : 0;
        }

        private static bool EntraNoEncaixe(ItemDoMapa item)
        {
            // Só os itens de corte (ver UnidadesDeConsumo.EhDeCorte) entram no encaixe.
            return UnidadesDeConsumo.EhDeCorte(UnidadesDeConsumo.Normalizar(item.Unidade));
        }

        /// <summary>
        /// Configuração do encaixe de um material: espaçamento e rotações do cadastro
        /// (0° quando não há), sem rotação livre nem encaixe em cavidades.
        /// </summary>
        private static ConfiguracaoDeNesting ConfiguracaoDo(MaterialDeCorte material)
        {
            return new ConfiguracaoDeNesting
            {
                EspacamentoMinimoMm = material.EspacamentoMm,
                RotacoesPermitidasGraus = new List<double>(material.RotacoesGraus ?? new List<double> { 0 }),

                RotacaoLivre = false,

                // Peças pequenas não encaixam dentro de peças grandes.
                EncaixarEmCavidades = false,

                ToleranciaSimplificacaoMm = ToleranciaSimplificacaoMm,

                SentidoDoMaterialGraus = 90
            };
        }

        /// <summary>
        /// Manda o resultado do material para quem acompanha o pedido. Falhar o aviso não pode
        /// derrubar o encaixe.
        /// </summary>
        private static void Avisar(Pedido pedido, ResultadoDoMaterial material)
        {
            try
            {
                if (pedido.AoConcluirMaterial != null)
                {
                    pedido.AoConcluirMaterial(material);
                }
            }
            catch
            {
                // Falha no aviso não interrompe o encaixe.
            }
        }

        private static ResultadoEncaixeEmFaixa Encaixar(
            List<PecaParaEncaixe> pecas,
            double larguraMm,
            ConfiguracaoDeNesting config,
            ServicoDeNfp servicoNfp,
            string rotulo,
            string rotuloCurto,
            IProgress<ProgressoNesting> previa,
            IProgress<string> progresso,
            CancellationToken cancelamento,
            int tentativas = 1,
            RegistroDeDiagnostico registro = null,
            double? limiteDoPcpMm = null,
            Action<ResultadoEncaixeEmFaixa> aoMelhorar = null,
            string somenteATentativa = null,
            Action<ResultadoEncaixeEmFaixa> aoTerminarTentativa = null,
            bool buscaOtimizada = false,
            TimeSpan? tempoDaBusca = null,
            PartidaDaBusca partida = null)
        {
            // A busca otimizada só roda sem tentativa fixa, sem ordem fixa e com pelo menos 3 peças.
            if (buscaOtimizada && string.IsNullOrWhiteSpace(somenteATentativa) && (config == null || !config.ManterOrdemDasPecas)
                && pecas != null && pecas.Count >= 3)
            {
                return EncaixarComBusca(pecas, larguraMm, config, servicoNfp, rotulo, progresso, cancelamento,
                    Math.Max(1, tentativas), registro,
                    tempoDaBusca.GetValueOrDefault(OpcoesDaBuscaOtimizada.TempoPadrao),
                    aoMelhorar, aoTerminarTentativa, partida);
            }

            // Builds no progress sink when nobody listens; otherwise step messages go out only
            // during the placing stage.
            Func<string, string, IProgress<ProgressoNesting>> progressoDoMotor = (r, rc) =>
                progresso != null || previa != null
                    ? new ProgressoSincrono<ProgressoNesting>(p =>
                    {
                        if (progresso != null && p.Etapa == EtapaDoNesting.Calculando)
                        {
                            progresso.Report(string.Format("{0}: peça {1} de {2}", r, p.PecaAtual, p.Total));
                        }

                        // A prévia recebe o andamento com o rótulo da tentativa.
                        previa?.Report(p.ComRotulo(r, rc));
                    })
                    : null;

            var encaixeEmFaixa = new EncaixeEmFaixa(new OtimizadorDeNestingFfd(servicoNfp));
            if (tentativas <= 1 && string.IsNullOrWhiteSpace(somenteATentativa))
            {
                // O encaixe único não usa o limite de comprimento.
                return encaixeEmFaixa.Encaixar(pecas, larguraMm, config, progressoDoMotor(rotulo, rotuloCurto),
                    cancelamento);
            }

            // Várias tentativas: fica a melhor, e as que passam do limite de comprimento são interrompidas.
            return encaixeEmFaixa.EncaixarMelhorDe(pecas, larguraMm, config, tentativas, null,
                (k, n) => progressoDoMotor(string.Format("{0} · tentativa {1}/{2}", rotulo, k, n),
                    string.Format("{0} · {1}/{2}", rotuloCurto, k, n)),
                (k, n, r, melhor) =>
                {
                    registro?.Linha(string.Format("    tentativa {0}/{1} ({2}): ", k, n, r.OrdemEscolhida)
                                    + DescreverTentativa(r, melhor));
                    // Callers hear only about complete improving attempts: those cut off at the
                    // limit or cancelled are left out.
                    if (melhor && aoMelhorar != null && !r.InterrompidaNoLimite && r.Resultado?.Cancelado != true)
                    {
                        aoMelhorar(r);
                    }
                    aoTerminarTentativa?.Invoke(r);
                }, cancelamento, limiteDoPcpMm, somenteATentativa);
        }

        private static string DescreverTentativa(ResultadoEncaixeEmFaixa r, bool melhor)
        {
            if (r.InterrompidaNoLimite)
            {
                return string.Format("interrompida em {0:0.0} mm - passou de {1:0.0} mm ",
                        r.ComprimentoUsadoMm, r.LimiteDeComprimentoMm ?? 0)
                    + (r.InterrompidaPelaMelhor ? "(a melhor até aqui)" : "(limite do PCP)");
            }

            if (r.Resultado?.Cancelado == true)
            {
                return "cancelada";
            }

            return string.Format("{0:0.0} mm{1}", r.ComprimentoUsadoMm, melhor ? " - melhor até aqui" : "");
        }

        /// <summary>
        /// Limite de comprimento do material, de metros lineares para mm; null quando não há limite.
        /// </summary>
        private static double? LimiteEmMm(double ml)
        {
            // Zero or negative metres means no limit; e.g. 2.5 m becomes 2500 mm.
            return ml > 0 ? (double?)(ml * 1000.0) : null;
        }

        /// <summary>
        /// Texto sobre o limite do PCP: se nenhuma tentativa coube nele ou quantas foram
        /// interrompidas por passar dele.
        /// </summary>
        private static string TextoDoLimiteDoPcp(ResultadoEncaixeEmFaixa encaixe, string doQue)
        {
            // A cancelled run, or one with no length limit, reports nothing about the limit.
            if (encaixe == null || encaixe.Resultado.Cancelado || !encaixe.LimiteDeComprimentoMm.HasValue)
            {
                return "";
            }
            string limite = (encaixe.LimiteDeComprimentoMm.Value / 1000.0).ToString("0.000", PtBr);
            if (encaixe.NenhumaDentroDoLimite)
            {
                return " Nenhuma tentativa" + doQue + " coube no limite do PCP + tolerância ("
                    + limite + " m por placa): foi terminada a mais promissora, acima do PCP.";
            }
            if (encaixe.InterrompidasNoLimitePcp > 0)
            {
                return string.Format(" {0} tentativa(s){1} interrompida(s) por passar do limite do PCP"
                    + " ({2} m por placa).", encaixe.InterrompidasNoLimitePcp, doQue, limite);
            }
            return "";
        }

        /// <summary>
        /// Aviso quando só a área das peças já passa do PCP da faca: a peça vinculada
        /// provavelmente não é a desta faca. Null quando está tudo certo.
        /// </summary>
        private static string ConferirPecaContraPcp(ItemDoMapa item, double areaMm2, double larguraMm,
            DetalheDaFaca detalhe)
        {
            // With no item the PCP is zero and nothing is checked.
            double pcp = item?.PcpEmMl(larguraMm) ?? 0;
            if (item == null || pcp <= 0 || areaMm2 <= 0 || larguraMm <= 0)
            {
                return null;
            }
            // Area turned into linear metres at this width, as if 100% were used; e.g. 3,000,000
            // mm² at 1500 mm width gives 2 m.
            double ml = areaMm2 / (larguraMm * 1000.0);
            if (ml <= pcp)
            {
                return null;
            }
            string desenho = detalhe?.PecaDaMiniatura ?? item.TipoDePeca;
            return item.Codigo + " " + item.Faca + ": a peça vinculada (\"" + item.TipoDePeca + "\", desenho "
                + desenho + ") não parece ser a desta faca - só a área das peças já dá "
                + UnidadesDeConsumo.Mostrar(ml, item.Unidade, larguraMm, "0.000") + " (a 100% de aproveitamento), mais que o PCP inteiro da faca ("
                + UnidadesDeConsumo.Mostrar(pcp, item.Unidade, larguraMm, "0.000") + "). Confira o Tipo de Peça "
                + "da faca no mapa (ou desenhe a peça certa) - enquanto isso, o consumo deste material fica "
                + "inflado.";
        }
    }
}
