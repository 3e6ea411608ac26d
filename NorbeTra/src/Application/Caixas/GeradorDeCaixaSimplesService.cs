using System;
using System.Collections.Generic;
using NorbeTra.Domain.Caixas;
using NorbeTra.Domain.Geometria;

namespace NorbeTra.Application.Caixas
{
    /// <summary>
    /// Gera a caixa simples com encaixes por finger joint em machos e fêmeas: Fundo, Frente, Trás e
    /// as duas Laterais, com a boca aberta em cima.
    ///  - A largura do dente vem da espessura do material (ou do valor manual) e a quantidade de
    ///    dentes por aresta é calculada (ou informada manualmente, sempre ímpar);
    ///  - A Trás pode receber os nós da dobradiça de pino com os furos do pino; as Laterais podem
    ///    receber o encaixe em arco da dobradiça integrada.
    /// GerarTampa monta a tampa de encaixe como uma segunda caixa de aba baixa, com dimensões internas
    /// iguais às externas do corpo mais a folga de deslize. GerarTampaArticulada monta um painel do
    /// tamanho da face superior do corpo com nós e furos de pino numa aresta. GerarTampaComDobradicaIntegrada
    /// monta uma caixa de aba baixa com o encaixe da dobradiça integrada nas Laterais e acrescenta os dois
    /// discos da dobradiça. As peças da tampa são renomeadas com o prefixo "Tampa - ".
    /// </summary>
    public class GeradorDeCaixaSimplesService : IGeradorDeCaixaSimplesService
    {
        private class ParametrosDaDobradica
        {
            public int QuantidadeDeNos;
            public double ProfundidadeDoNo;
            public double RaioDoFuro;
        }

        private class EspecificacaoDoEncaixeDeDobradicaIntegrada
        {
            /// <summary>Raio do arco do encaixe - metade do diâmetro do disco somado à folga.</summary>
            public double RaioDoEncaixe;

            /// <summary>Recuo do arco em relação à ponta da aresta.</summary>
            public double MargemDaBorda;
        }

        private class EspecificacaoDeDobradicaNoTopo
        {
            public int QuantidadeDeNos;
            public double ProfundidadeDoNo;
            public double RaioDoFuro;
            public double FolgaMm;

            /// <summary>True = nós nos segmentos de índice par; false = nos de índice ímpar.</summary>
            public bool NosNosIndicesPares;
        }

        /// <inheritdoc />
        public ResultadoGeracaoDeCorpo GerarCorpo(
            DimensoesInternasDaCaixa dimensoes,
            ConfiguracaoDeCaixa config)
        {
            if (dimensoes == null)
            {
                throw new ArgumentNullException(nameof(dimensoes));
            }
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }
            if (dimensoes.ComprimentoMm <= 0 || dimensoes.LarguraMm <= 0 || dimensoes.AlturaMm <= 0)
            {
                throw new ArgumentException("As dimensões internas da caixa (comprimento, largura, altura) precisam ser maiores que zero.");
            }

            if (config.EspessuraPadraoMm <= 0)
            {
                throw new ArgumentException("A espessura do material precisa ser maior que zero.");
            }

            // Se a largura interna não passar de 2x a espessura, os vãos das Laterais ficam zero ou
            // negativos e os dentes das duas extremidades se cruzam.
            if (dimensoes.LarguraMm <= 2 * config.EspessuraPadraoMm)
            {
                throw new ArgumentException(
                    $"A largura interna ({dimensoes.LarguraMm:0.##}mm) precisa ser maior que 2x a espessura do material " +
                    $"({2 * config.EspessuraPadraoMm:0.##}mm), senão os vãos da Lateral se sobrepõem.");
            }

            // Manual counts are checked before any geometry is built, so an even or zero value
            // fails here with the name of the joint it belongs to.
            ValidarQuantidadeDeDentesManual(config.QuantidadeDeDentesCantoManual, "de canto (vertical)");
            ValidarQuantidadeDeDentesManual(config.QuantidadeDeDentesBaseFrenteTrasManual, "da base Frente/Trás↔Fundo");
            ValidarQuantidadeDeDentesManual(config.QuantidadeDeDentesBaseLateralManual, "da base Esquerda/Direita↔Fundo");

            // The pin diameter and clearance are checked only when that lid type is on, so their
            // values are ignored otherwise.
            if (config.ComTampaArticulada)
            {
                ValidarParametrosDaDobradica(config.DiametroDoPinoDaDobradicaMm, config.FolgaDoPinoDaDobradicaMm);
            }

            // The two hinge types both change the top edge of a wall, so only one may be
            // requested.
            if (config.ComTampaArticulada && config.ComDobradicaIntegrada)
            {
                throw new ArgumentException("Não é possível combinar a tampa articulada por dobradiça de pino com a tampa de dobradiça integrada - escolha só um tipo de tampa.");
            }

            if (config.ComDobradicaIntegrada)
            {
                ValidarParametrosDaDobradicaIntegrada(config.DiametroDoDiscoDaDobradicaIntegradaMm, config.FolgaDaDobradicaIntegradaMm);
            }

            double espessura = config.EspessuraPadraoMm;

            // A manual tooth width replaces the default but still feeds only the automatic counts.
            // A manual count ignores it.
            double larguraDoDente = config.LarguraDoDenteManualMm ?? CalcularLarguraDeDentePadrao(espessura);
            double folga = config.FolgaEncaixeMm;

            // Frente and Trás span the full outer length, covering the ends of the Laterais. With
            // a length of 100 and a thickness of 3, this gives 106.
            double comprimentoExterno = dimensoes.ComprimentoMm + 2 * espessura;
            double larguraExterna = dimensoes.LarguraMm + 2 * espessura;
            // The wall height stays the internal height, since the open top adds nothing and the
            // Fundo is added only to the result height.
            double alturaExterna = dimensoes.AlturaMm;

            int qtdDentesCanto = config.QuantidadeDeDentesCantoManual ?? CalcularQuantidadeDeDentes(alturaExterna, larguraDoDente);
            int qtdDentesBaseFrenteTras = config.QuantidadeDeDentesBaseFrenteTrasManual ?? CalcularQuantidadeDeDentes(comprimentoExterno, larguraDoDente);
            // The Lateral base uses the internal width because the Fundo's short edges run from
            // thickness to width minus thickness. With a width of 60 and a thickness of 3, that is
            // 63 - 3 = 60.
            int qtdDentesBaseLateral = config.QuantidadeDeDentesBaseLateralManual ?? CalcularQuantidadeDeDentes(dimensoes.LarguraMm, larguraDoDente);

            // Each edge is checked with the same length and count the panels are built from.
            // Changing one without the other lets an invalid joint through.
            ValidarSegmentoDoDente(alturaExterna, qtdDentesCanto, folga, "de canto (vertical)");
            ValidarSegmentoDoDente(comprimentoExterno, qtdDentesBaseFrenteTras, folga, "da base Frente/Trás↔Fundo");
            ValidarSegmentoDoDente(dimensoes.LarguraMm, qtdDentesBaseLateral, folga, "da base Esquerda/Direita↔Fundo");

            var painelFundo = GerarPainelDoFundo(
                comprimentoExterno, larguraExterna, espessura,
                qtdDentesBaseFrenteTras, qtdDentesBaseLateral, folga);

            // This stays null unless the pinned lid is on, so the Trás gets a plain top edge.
            EspecificacaoDeDobradicaNoTopo dobradicaNoTopo = null;
            if (config.ComTampaArticulada)
            {
                var parametros = CalcularParametrosDaDobradica(
                    config.DiametroDoPinoDaDobradicaMm,
                    config.FolgaDoPinoDaDobradicaMm,
                    espessura,
                    comprimentoExterno);

                // The knuckle check uses the joint clearance, not the pin clearance.
                ValidarSegmentoDoNoDaDobradica(
                    comprimentoExterno,
                    parametros.QuantidadeDeNos,
                    config.DiametroDoPinoDaDobradicaMm,
                    folga);

                dobradicaNoTopo = new EspecificacaoDeDobradicaNoTopo
                {
                    QuantidadeDeNos = parametros.QuantidadeDeNos,
                    ProfundidadeDoNo = parametros.ProfundidadeDoNo,
                    RaioDoFuro = parametros.RaioDoFuro,
                    FolgaMm = folga,
                    NosNosIndicesPares = true
                };
            }

            EspecificacaoDoEncaixeDeDobradicaIntegrada encaixeDeDobradicaIntegrada = null;
            if (config.ComDobradicaIntegrada)
            {
                encaixeDeDobradicaIntegrada = CalcularEncaixeDeDobradicaIntegrada(
                    config.DiametroDoDiscoDaDobradicaIntegradaMm,
                    config.FolgaDaDobradicaIntegradaMm,
                    espessura);

                // The recess is checked against the internal width because the Laterais are built
                // that wide.
                ValidarEncaixeDeDobradicaIntegrada(
                    dimensoes.LarguraMm,
                    encaixeDeDobradicaIntegrada.RaioDoEncaixe,
                    encaixeDeDobradicaIntegrada.MargemDaBorda);
            }

            // Frente and Trás are female on their vertical edges and the Laterais are male, so
            // each corner gets one of each. Every wall base is male into the female Fundo.
            var painelFrente = GerarPainelComDentesVerticais(
                nome: "Frente",
                largura: comprimentoExterno, altura: alturaExterna, espessura: espessura,
                quantidadeDeDentes: qtdDentesCanto, quantidadeDeDentesBase: qtdDentesBaseFrenteTras, folgaMm: folga,
                esquerda: PolaridadeDaAresta.Femea,
                direita: PolaridadeDaAresta.Femea,
                baixo: PolaridadeDaAresta.Macho);

            // Only the Trás receives the pin knuckles. The Frente top stays straight.
            var painelTras = GerarPainelComDentesVerticais(
                nome: "Trás",
                largura: comprimentoExterno, altura: alturaExterna, espessura: espessura,
                quantidadeDeDentes: qtdDentesCanto, quantidadeDeDentesBase: qtdDentesBaseFrenteTras, folgaMm: folga,
                esquerda: PolaridadeDaAresta.Femea,
                direita: PolaridadeDaAresta.Femea,
                baixo: PolaridadeDaAresta.Macho,
                dobradicaNoTopo: dobradicaNoTopo);

            // The integrated hinge recess goes on both Laterais, so the discs sit on both sides.
            var painelEsquerda = GerarPainelComDentesVerticais(
                nome: "Lateral Esquerda",
                largura: dimensoes.LarguraMm, altura: alturaExterna, espessura: espessura,
                quantidadeDeDentes: qtdDentesCanto, quantidadeDeDentesBase: qtdDentesBaseLateral, folgaMm: folga,
                esquerda: PolaridadeDaAresta.Macho,
                direita: PolaridadeDaAresta.Macho,
                baixo: PolaridadeDaAresta.Macho,
                dobradicaNoTopo: null,
                encaixeDeDobradicaIntegrada: encaixeDeDobradicaIntegrada);

            var painelDireita = GerarPainelComDentesVerticais(
                nome: "Lateral Direita",
                largura: dimensoes.LarguraMm, altura: alturaExterna, espessura: espessura,
                quantidadeDeDentes: qtdDentesCanto, quantidadeDeDentesBase: qtdDentesBaseLateral, folgaMm: folga,
                esquerda: PolaridadeDaAresta.Macho,
                direita: PolaridadeDaAresta.Macho,
                baixo: PolaridadeDaAresta.Macho,
                dobradicaNoTopo: null,
                encaixeDeDobradicaIntegrada: encaixeDeDobradicaIntegrada);

            var paineis = new List<PainelDaCaixa>
            {
                painelFundo,
                painelFrente,
                painelTras,
                painelEsquerda,
                painelDireita
            };

            // A caixa é aberta por cima: a altura externa só cresce na espessura do fundo.
            return new ResultadoGeracaoDeCorpo(paineis, comprimentoExterno, larguraExterna, alturaExterna + espessura);
        }

        /// <inheritdoc />
        public ResultadoGeracaoDeCorpo GerarTampa(ResultadoGeracaoDeCorpo corpo, ConfiguracaoDeCaixa config)
        {
            if (corpo == null)
            {
                throw new ArgumentNullException(nameof(corpo));
            }
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            // The clearance is added once to each dimension, not per side.
            double folgaDeslize = config.FolgaDeslizeTampaMm;
            // A manual flap height replaces the default 5x thickness (minimum 15mm).
            double alturaDaAba = config.AlturaDaAbaDaTampaMm ?? CalcularAlturaDaAbaPadrao(config.EspessuraPadraoMm);

            // Gera a tampa como outra caixa aberta: dimensões internas iguais às externas do corpo mais
            // a folga de deslize, com a altura da aba. A quantidade de dentes da tampa usa os valores
            // manuais próprios da tampa; null cai no cálculo automático.
            var dimensoesInternas = new DimensoesInternasDaCaixa(
                corpo.ComprimentoExternoMm + folgaDeslize,
                corpo.LarguraExternaMm + folgaDeslize,
                alturaDaAba);

            // The lid's manual counts are written into the clone. When they are null, the counts
            // are calculated for the lid's own edges instead of reusing the body's values.
            var configTampa = config.Clonar();
            configTampa.QuantidadeDeDentesCantoManual = config.QuantidadeDeDentesTampaCantoManual;
            configTampa.QuantidadeDeDentesBaseFrenteTrasManual = config.QuantidadeDeDentesTampaBaseFrenteTrasManual;
            configTampa.QuantidadeDeDentesBaseLateralManual = config.QuantidadeDeDentesTampaBaseLateralManual;

            ResultadoGeracaoDeCorpo corpoInterno;
            try
            {
                // All validations run again on the lid dimensions, so a body that fits can still
                // produce a lid that does not.
                corpoInterno = GerarCorpo(dimensoesInternas, configTampa);
            }
            catch (ArgumentException ex)
            {
                // Reempacota pra deixar explícito que foi a tampa que não coube.
                throw new ArgumentException(
                    "Não foi possível gerar a tampa: " + ex.Message, ex);
            }

            var paineisDaTampa = new List<PainelDaCaixa>();
            foreach (var peca in corpoInterno.Paineis)
            {
                // The Fundo of the inner box becomes the lid top. All the other pieces keep their
                // names behind the prefix.
                string nomeDaTampa = peca.Nome == "Fundo"
                    ? "Tampa - Topo"
                    : "Tampa - " + peca.Nome;
                // Holes are passed as null for these pieces.
                paineisDaTampa.Add(new PainelDaCaixa(nomeDaTampa, peca.Contorno, peca.LarguraNominalMm, peca.AlturaNominalMm, null));
            }

            return new ResultadoGeracaoDeCorpo(
                paineisDaTampa,
                corpoInterno.ComprimentoExternoMm,
                corpoInterno.LarguraExternaMm,
                corpoInterno.AlturaExternaMm);
        }

        /// <inheritdoc />
        public ResultadoGeracaoDeCorpo GerarTampaArticulada(ResultadoGeracaoDeCorpo corpo, ConfiguracaoDeCaixa config)
        {
            if (corpo == null)
            {
                throw new ArgumentNullException(nameof(corpo));
            }
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            ValidarParametrosDaDobradica(config.DiametroDoPinoDaDobradicaMm, config.FolgaDoPinoDaDobradicaMm);

            double espessura = config.EspessuraPadraoMm;

            // The panel is the size of the body top face: outer length by outer width.
            double largura = corpo.ComprimentoExternoMm;
            double altura = corpo.LarguraExternaMm;

            // The knuckle count comes from the outer length, the same length GerarCorpo uses for
            // the Trás. This keeps both counts equal and lets the knuckles interleave.
            var parametros = CalcularParametrosDaDobradica(
                config.DiametroDoPinoDaDobradicaMm,
                config.FolgaDoPinoDaDobradicaMm,
                espessura,
                largura);

            // As with the body, the knuckle check uses the joint clearance.
            ValidarSegmentoDoNoDaDobradica(
                largura,
                parametros.QuantidadeDeNos,
                config.DiametroDoPinoDaDobradicaMm,
                config.FolgaEncaixeMm);

            var painelTampa = GerarPainelDaTampaArticulada(
                largura,
                altura,
                parametros.QuantidadeDeNos,
                parametros.ProfundidadeDoNo,
                parametros.RaioDoFuro,
                config.FolgaEncaixeMm);

            var paineis = new List<PainelDaCaixa> { painelTampa };

            // A tampa é um painel só: a altura externa é a espessura do material.
            return new ResultadoGeracaoDeCorpo(paineis, largura, altura, espessura);
        }

        /// <inheritdoc />
        public ResultadoGeracaoDeCorpo GerarTampaComDobradicaIntegrada(ResultadoGeracaoDeCorpo corpo, ConfiguracaoDeCaixa config)
        {
            if (corpo == null)
            {
                throw new ArgumentNullException(nameof(corpo));
            }
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            ValidarParametrosDaDobradicaIntegrada(config.DiametroDoDiscoDaDobradicaIntegradaMm, config.FolgaDaDobradicaIntegradaMm);

            double espessura = config.EspessuraPadraoMm;
            double alturaDaAba = config.AlturaDaTampaComDobradicaIntegradaMm ?? CalcularAlturaDaAbaPadrao(espessura);

            // A tampa parte da face superior do corpo; as dimensões internas descontam a espessura dos
            // dois lados, pra que as medidas externas da tampa coincidam com as do corpo.
            double painelComprimento = corpo.ComprimentoExternoMm;
            double painelLargura = corpo.LarguraExternaMm;
            // With a body outer length of 106 and a thickness of 3, the inner length is 100. The
            // lid walls then add 3 on each side, so the lid is 106 again.
            double internoComprimento = painelComprimento - 2 * espessura;
            double internoLargura = painelLargura - 2 * espessura;

            var dimensoesInternasDaAlternativaA = new DimensoesInternasDaCaixa(
                internoComprimento,
                internoLargura,
                alturaDaAba);

            // The overrides go into the clone, and the config passed in keeps its own flags and
            // counts.
            var configParaCorpoInterno = config.Clonar();
            configParaCorpoInterno.QuantidadeDeDentesCantoManual = config.QuantidadeDeDentesTampaCantoManual;
            configParaCorpoInterno.QuantidadeDeDentesBaseFrenteTrasManual = config.QuantidadeDeDentesTampaBaseFrenteTrasManual;
            configParaCorpoInterno.QuantidadeDeDentesBaseLateralManual = config.QuantidadeDeDentesTampaBaseLateralManual;
            // A tampa não leva a dobradiça de pino, mas sempre leva o encaixe da dobradiça integrada nas Laterais.
            configParaCorpoInterno.ComTampaArticulada = false;
            configParaCorpoInterno.ComDobradicaIntegrada = true;

            ResultadoGeracaoDeCorpo corpoInterno;
            try
            {
                // A failure in the inner box is rethrown with a prefix naming this lid type.
                corpoInterno = GerarCorpo(dimensoesInternasDaAlternativaA, configParaCorpoInterno);
            }
            catch (ArgumentException ex)
            {
                throw new ArgumentException(
                    "Não foi possível gerar a tampa com dobradiça integrada: " + ex.Message, ex);
            }

            var paineisDaTampa = new List<PainelDaCaixa>();
            foreach (var peca in corpoInterno.Paineis)
            {
                string nomeDaTampa = peca.Nome == "Fundo"
                    ? "Tampa - Topo"
                    : "Tampa - " + peca.Nome;
                // Unlike GerarTampa, the holes of each piece are carried over.
                paineisDaTampa.Add(new PainelDaCaixa(nomeDaTampa, peca.Contorno, peca.LarguraNominalMm, peca.AlturaNominalMm, peca.Furos));
            }

            // Dois discos da dobradiça, um pra cada Lateral, do diâmetro configurado.
            double raio = config.DiametroDoDiscoDaDobradicaIntegradaMm / 2.0;
            paineisDaTampa.Add(new PainelDaCaixa(
                "Disco da Dobradiça - Esquerda",
                GerarCirculo(raio, raio, raio, 24),
                config.DiametroDoDiscoDaDobradicaIntegradaMm,
                config.DiametroDoDiscoDaDobradicaIntegradaMm,
                null));
            paineisDaTampa.Add(new PainelDaCaixa(
                "Disco da Dobradiça - Direita",
                GerarCirculo(raio, raio, raio, 24),
                config.DiametroDoDiscoDaDobradicaIntegradaMm,
                config.DiametroDoDiscoDaDobradicaIntegradaMm,
                null));

            return new ResultadoGeracaoDeCorpo(
                paineisDaTampa,
                corpoInterno.ComprimentoExternoMm,
                corpoInterno.LarguraExternaMm,
                corpoInterno.AlturaExternaMm);
        }

        /// <summary>
        /// Altura padrão da aba da tampa: 5x a espessura do material, com mínimo de 15mm.
        /// </summary>
        public static double CalcularAlturaDaAbaPadrao(double espessuraMm)
        {
            // Thickness 3 gives 15, which equals the floor. Thickness 4 gives 20.
            return Math.Max(espessuraMm * 5, 15);
        }

        /// <summary>
        /// Largura padrão do dente: 2,5x a espessura do material, nunca menor que 3mm.
        /// </summary>
        public static double CalcularLarguraDeDentePadrao(double espessuraMm)
        {
            // Thickness 3 gives 7.5. Anything at or below 1.2mm gives the 3mm floor.
            return Math.Max(espessuraMm * 2.5, 3);
        }

        /// <summary>
        /// Calcula quantos dentes cabem na aresta dividindo o comprimento pela largura alvo do dente e
        /// arredondando para um número ímpar (mínimo 1), pra que os segmentos das duas extremidades
        /// tenham o mesmo papel no encaixe.
        /// </summary>
        public static int CalcularQuantidadeDeDentes(double comprimentoAresta, double larguraDenteAlvo)
        {
            // A zero or negative length or target returns a single segment instead of dividing.
            if (comprimentoAresta <= 0 || larguraDenteAlvo <= 0)
            {
                return 1;
            }

            // Examples: 106 / 7.5 = 14.13, which rounds to 14 and becomes 15. Likewise, 60 / 7.5 =
            // 8 becomes 9.
            int qtdDentes = (int)Math.Round(comprimentoAresta / larguraDenteAlvo, MidpointRounding.AwayFromZero);
            if (qtdDentes < 1)
            {
                qtdDentes = 1;
            }
            // An odd count makes the first and last segments both even-indexed, so both ends of an
            // edge carry a tooth or a cut.
            if (qtdDentes % 2 == 0)
            {
                // Par: soma 1 pra ficar ímpar.
                qtdDentes += 1;
            }
            return qtdDentes;
        }

        /// <summary>
        /// A quantidade manual de dentes precisa ser ímpar e pelo menos 1 (mesmo requisito do cálculo
        /// automático). Campo vazio fica null e cai no cálculo automático.
        /// </summary>
        private static void ValidarQuantidadeDeDentesManual(int? valor, string nomeDoEncaixe)
        {
            if (!valor.HasValue)
            {
                return;
            }

            // Zero, negatives and even values are rejected. An even value would give the two ends
            // of an edge different roles.
            if (valor.Value < 1 || valor.Value % 2 == 0)
            {
                throw new ArgumentException(
                    $"A quantidade de dentes do encaixe {nomeDoEncaixe} precisa ser um número ÍMPAR maior ou igual a 1 " +
                    $"(foi informado {valor.Value}).");
            }
        }

        /// <summary>
        /// Confere que o segmento de cada dente - comprimento da aresta dividido pela quantidade de
        /// dentes - é maior que a folga de encaixe, senão o macho e a fêmea se cruzam em vez de deslizar.
        /// </summary>
        private static void ValidarSegmentoDoDente(double comprimentoAresta, int quantidadeDeDentes, double folgaMm, string nomeDoEncaixe)
        {
            // For example, 106mm over 15 teeth gives segments of 7.07mm, which must exceed the
            // clearance.
            double segmento = comprimentoAresta / quantidadeDeDentes;
            if (segmento <= folgaMm)
            {
                throw new ArgumentException(
                    $"A quantidade de dentes do encaixe {nomeDoEncaixe} ({quantidadeDeDentes}) é grande demais pro comprimento " +
                    $"dessa aresta ({comprimentoAresta:0.##}mm) - cada dente ficaria menor que a folga de encaixe " +
                    $"({folgaMm:0.##}mm). Use uma quantidade menor.");
            }
        }

        /// <summary>
        /// Calcula a quantidade de nós e as dimensões do nó da dobradiça de pino a partir do diâmetro
        /// do pino, da folga e da espessura do material. A quantidade de nós usa a mesma lógica de
        /// CalcularQuantidadeDeDentes, com mínimo de 3.
        /// </summary>
        private static ParametrosDaDobradica CalcularParametrosDaDobradica(double diametroPinoMm, double folgaPinoMm, double espessuraMm, double le)
        {
            // Pin 3 with clearance 0.2 gives a hole radius of 1.6. With a 3mm margin the knuckle
            // is 2 * (1.6 + 3) = 9.2 deep.
            double raioDoFuro = (diametroPinoMm + folgaPinoMm) / 2.0;
            double margemEmVoltaDoFuro = Math.Max(espessuraMm, 2);             // mínimo espessura ou 2mm
            double profundidadeDoNo = 2.0 * (raioDoFuro + margemEmVoltaDoFuro); // furo centrado no nó, com margem dos dois lados

            // Largura alvo do nó: 3x o diâmetro do pino, com mínimo de 10mm.
            double alvoDaLarguraDoNo = Math.Max(diametroPinoMm * 3.0, 10);
            int quantidadeDeNos = CalcularQuantidadeDeDentes(le, alvoDaLarguraDoNo);

            // Piso de 3 nós pra caixa pequena nunca ficar com um nó só.
            if (quantidadeDeNos < 3)
            {
                // Because 3 is odd, raising the count here keeps the parity rule that pairs the
                // Trás and the lid.
                quantidadeDeNos = 3;
            }

            return new ParametrosDaDobradica
            {
                QuantidadeDeNos = quantidadeDeNos,
                ProfundidadeDoNo = profundidadeDoNo,
                RaioDoFuro = raioDoFuro
            };
        }

        private static void ValidarParametrosDaDobradica(double diametroPinoMm, double folgaPinoMm)
        {
            if (diametroPinoMm <= 0)
            {
                throw new ArgumentException("O diâmetro do pino da dobradiça precisa ser maior que zero.");
            }
            // A zero clearance is allowed and gives a hole the exact size of the pin.
            if (folgaPinoMm < 0)
            {
                throw new ArgumentException("A folga do furo do pino da dobradiça não pode ser negativa.");
            }
        }

        /// <summary>
        /// Confere que cada nó da dobradiça de pino (comprimento da aresta dividido pela quantidade de
        /// nós) é maior que o diâmetro do pino mais a folga - senão o nó sai menor que o furo dele.
        /// </summary>
        private static void ValidarSegmentoDoNoDaDobradica(double le, int quantidadeDeNos, double diametroPinoMm, double folgaMm)
        {
            double comprimentoDoNo = le / quantidadeDeNos;
            // For example, 106mm over 11 knuckles gives 9.6mm each, which must exceed the pin
            // diameter plus the clearance.
            if (comprimentoDoNo <= diametroPinoMm + folgaMm)
            {
                throw new ArgumentException(
                    $"O comprimento da aresta de dobradiça ({le:0.##}mm) é curto demais pro diâmetro do pino " +
                    $"({diametroPinoMm:0.##}mm) escolhido - cada nó ficaria menor que o próprio furo. " +
                    "Use um pino mais fino ou uma caixa mais comprida.");
            }
        }

        /// <summary>
        /// Calcula as dimensões do encaixe da dobradiça integrada: o raio do arco é metade do diâmetro
        /// do disco somado à folga; a margem até a ponta da aresta é a espessura, com mínimo de 2mm.
        /// </summary>
        private static EspecificacaoDoEncaixeDeDobradicaIntegrada CalcularEncaixeDeDobradicaIntegrada(
            double diametroDoDiscoMm,
            double folgaMm,
            double espessuraMm)
        {
            // Disc 10 with clearance 0.5 gives a radius of 5.25. The clearance is split across the
            // diameter, not added to the radius.
            double raioDoEncaixe = (diametroDoDiscoMm + folgaMm) / 2.0;
            double margemDaBorda = Math.Max(espessuraMm, 2);

            return new EspecificacaoDoEncaixeDeDobradicaIntegrada
            {
                RaioDoEncaixe = raioDoEncaixe,
                MargemDaBorda = margemDaBorda
            };
        }

        private static void ValidarParametrosDaDobradicaIntegrada(double diametroDoDiscoMm, double folgaMm)
        {
            if (diametroDoDiscoMm <= 0)
            {
                throw new ArgumentException("O diâmetro do disco da dobradiça integrada precisa ser maior que zero.");
            }
            // A zero clearance is accepted.
            if (folgaMm < 0)
            {
                throw new ArgumentException("A folga da dobradiça integrada não pode ser negativa.");
            }
        }

        /// <summary>
        /// Confere que a largura do painel lateral é maior que duas vezes a margem mais o raio do encaixe.
        /// </summary>
        private static void ValidarEncaixeDeDobradicaIntegrada(double larguraDoPainel, double raioDoEncaixe, double margemDaBorda)
        {
            // Radius 5.25 and margin 3 give a required width of 16.5mm. The width must be strictly
            // greater than this.
            double larguraMinima = 2 * (margemDaBorda + raioDoEncaixe);
            if (larguraDoPainel <= larguraMinima)
            {
                throw new ArgumentException(
                    $"A largura interna da caixa ({larguraDoPainel:0.##}mm) é pequena demais pro disco da dobradiça " +
                    $"integrada escolhido (precisa de pelo menos {larguraMinima:0.##}mm de largura nas Laterais). " +
                    "Use um disco menor ou uma caixa mais larga.");
            }
        }

        /// <summary>
        /// Adiciona a aresta horizontal com o encaixe em meio-círculo da dobradiça integrada, recuado da
        /// ponta inicial da aresta pela margem, e segue reta até xFim.
        /// </summary>
        private static void AdicionarArestaHorizontalComEncaixeDeDobradicaIntegrada(
            List<Ponto2D> pontos,
            double yNominal,
            double xInicio,
            double xFim,
            double raioDoEncaixe,
            double margemDaBorda)
        {
            // The top edge is traced from right to left. The sign flips the offsets so the margin
            // is measured from the starting end.
            double sinalDaAresta = Math.Sign(xFim - xInicio);
            // Centro do arco - recuado da ponta inicial pela margem mais o raio.
            double centroX = xInicio + sinalDaAresta * (margemDaBorda + raioDoEncaixe);
            // This point lies at the margin from xInicio. Example: xInicio 60, margin 3, radius
            // 5.25 gives centre 51.75 and a start at 57.
            double pontoDePartida = centroX - sinalDaAresta * raioDoEncaixe;

            pontos.Add(new Ponto2D(pontoDePartida, yNominal));

            // Arco de 16 gomos entrando no painel.
            const int quantidadeDeGomosDoArco = 16;
            // Indices 0 and 16 are the two arc ends, which are added on their own. Only the 15
            // inner points come from the loop.
            for (int i = 1; i < quantidadeDeGomosDoArco; i++)
            {
                double angulo = Math.PI * i / quantidadeDeGomosDoArco;
                double deltaX = -sinalDaAresta * raioDoEncaixe * Math.Cos(angulo);
                // The negative Y goes downward from the top edge, so the half-circle cuts into the
                // panel instead of sticking out.
                double deltaY = -raioDoEncaixe * Math.Sin(angulo);
                pontos.Add(new Ponto2D(centroX + deltaX, yNominal + deltaY));
            }

            pontos.Add(new Ponto2D(
                centroX + sinalDaAresta * raioDoEncaixe,
                yNominal));

            // Ponta reta até xFim, como as outras arestas sem encaixe.
            pontos.Add(new Ponto2D(xFim, yNominal));
        }

        /// <summary>
        /// Monta o painel retangular da tampa articulada, do tamanho da face superior do corpo, com os
        /// nós e os furos do pino na aresta inferior; as outras três arestas são retas.
        /// </summary>
        private static PainelDaCaixa GerarPainelDaTampaArticulada(
            double le,
            double we,
            int quantidadeDeNos,
            double profundidadeDoNo,
            double raioDoFuro,
            double folgaMm)
        {
            var pontos = new List<Ponto2D> { new Ponto2D(0, 0) };
            var furos = new List<List<Ponto2D>>();
            // The knuckles use odd segments and point toward negative Y, hanging off the lower
            // edge to interleave with the even knuckles on the Trás.
            AdicionarArestaHorizontalComDobradica(
                pontos, furos, 0, 0, le,
                quantidadeDeNos, profundidadeDoNo, raioDoFuro, folgaMm,
                nosNosIndicesPares: false, sinalDeProjecao: -1);
            pontos.Add(new Ponto2D(le, we));
            pontos.Add(new Ponto2D(0, we));
            pontos.Add(new Ponto2D(0, 0));

            var painel = new PainelDaCaixa("Tampa Articulada", pontos, le, we, furos);
            return painel;
        }

        /// <summary>
        /// Gera um círculo aproximado por polígono fechado com a quantidade de segmentos indicada.
        /// </summary>
        private static List<Ponto2D> GerarCirculo(double cx, double cy, double raio, int segmentos = 24)
        {
            // The polygon is left open, with the first point not repeated at the end.
            var pontos = new List<Ponto2D>(segmentos);
            for (int i = 0; i < segmentos; i++)
            {
                double angulo = 2 * Math.PI * i / segmentos;
                pontos.Add(new Ponto2D(cx + raio * Math.Cos(angulo), cy + raio * Math.Sin(angulo)));
            }
            return pontos;
        }

        /// <summary>
        /// Adiciona uma aresta horizontal dividida em quantidadeDeNos segmentos; nos segmentos de nó sai
        /// um nó retangular (reduzido em meia folga de cada lado) projetando na direção de
        /// sinalDeProjecao, com o furo do pino centrado nele.
        /// </summary>
        private static void AdicionarArestaHorizontalComDobradica(
            List<Ponto2D> pontos,
            List<List<Ponto2D>> furos,
            double yNominal,
            double xInicio,
            double xFim,
            int quantidadeDeNos,
            double profundidadeDoNo,
            double raioDoFuro,
            double folgaMm,
            bool nosNosIndicesPares,
            int sinalDeProjecao)
        {
            double intervalo = xFim - xInicio;
            double larguraSegmento = intervalo / quantidadeDeNos;
            double meiaFolga = folgaMm / 2.0;
            // The sign lets the same code trace the Trás top from right to left. The clearance
            // still shrinks each knuckle inward.
            double sinal = Math.Sign(intervalo);

            for (int i = 0; i < quantidadeDeNos; i++)
            {
                double x0 = xInicio + i * larguraSegmento;
                double x1 = xInicio + (i + 1) * larguraSegmento;
                // A segment is a knuckle when its index parity matches the chosen set, so true and
                // false give complementary sets.
                bool ehNo = (i % 2 == 0) == nosNosIndicesPares;

                if (!ehNo)
                {
                    pontos.Add(new Ponto2D(x1, yNominal));
                    continue;
                }

                double x0m = x0 + meiaFolga * sinal;
                double x1m = x1 - meiaFolga * sinal;
                // The hole is centred on the full segment, not on the knuckle narrowed by the
                // clearance. Both share the same centre.
                double centroDoFuroX = (x0 + x1) / 2.0;
                double yDaPonta = yNominal + sinalDeProjecao * profundidadeDoNo;
                // The hole centre sits at half the depth, leaving equal margins on both sides of
                // it.
                double centroDoFuroY = yNominal + sinalDeProjecao * (profundidadeDoNo / 2.0);

                pontos.Add(new Ponto2D(x0m, yNominal));
                pontos.Add(new Ponto2D(x0m, yDaPonta));
                pontos.Add(new Ponto2D(x1m, yDaPonta));
                pontos.Add(new Ponto2D(x1m, yNominal));
                pontos.Add(new Ponto2D(x1, yNominal));
                furos.Add(GerarCirculo(centroDoFuroX, centroDoFuroY, raioDoFuro, 24));
            }
        }

        /// <summary>
        /// Monta uma parede da caixa com encaixe por finger joint nas arestas verticais
        /// (esquerda/direita) e na aresta de baixo. A aresta de cima é reta, ou recebe os nós da
        /// dobradiça de pino, ou o encaixe da dobradiça integrada.
        /// </summary>
        private static PainelDaCaixa GerarPainelComDentesVerticais(
            string nome,
            double largura,
            double altura,
            double espessura,
            int quantidadeDeDentes,
            int quantidadeDeDentesBase,
            double folgaMm,
            PolaridadeDaAresta esquerda,
            PolaridadeDaAresta direita,
            PolaridadeDaAresta baixo,
            EspecificacaoDeDobradicaNoTopo dobradicaNoTopo = null,
            EspecificacaoDoEncaixeDeDobradicaIntegrada encaixeDeDobradicaIntegrada = null)
        {
            // Sentido anti-horário desde o canto inferior-esquerdo: base da esquerda pra direita, sobe a
            // direita, topo da direita pra esquerda, desce a esquerda.
            var pontos = new List<Ponto2D> { new Ponto2D(0, 0) };
            var furos = new List<List<Ponto2D>>();

            // The order of these calls defines the outline. Each edge starts from the last point
            // added by the one before it.
            AdicionarArestaHorizontalComDentes(
                pontos, 0, 0, largura, espessura, quantidadeDeDentesBase, folgaMm, baixo, sinalDeProjecao: -1);
            AdicionarArestaVerticalComDentes(
                pontos, largura, 0, altura, espessura, quantidadeDeDentes, folgaMm, direita, sinalDeProjecao: 1);
            if (dobradicaNoTopo != null)
            {
                // The top edge runs from largura back to 0 and projects upward, so the knuckles
                // stand above the wall.
                AdicionarArestaHorizontalComDobradica(
                    pontos, furos,
                    altura, largura, 0,
                    dobradicaNoTopo.QuantidadeDeNos, dobradicaNoTopo.ProfundidadeDoNo, dobradicaNoTopo.RaioDoFuro, dobradicaNoTopo.FolgaMm,
                    dobradicaNoTopo.NosNosIndicesPares, sinalDeProjecao: 1);
            }
            else if (encaixeDeDobradicaIntegrada != null)
            {
                AdicionarArestaHorizontalComEncaixeDeDobradicaIntegrada(
                    pontos,
                    altura,
                    largura,
                    0,
                    encaixeDeDobradicaIntegrada.RaioDoEncaixe,
                    encaixeDeDobradicaIntegrada.MargemDaBorda);
            }
            else
            {
                // With no hinge, the top edge is a single straight jump to the upper-left corner.
                pontos.Add(new Ponto2D(0, altura));
            }
            AdicionarArestaVerticalComDentes(
                pontos, 0, altura, 0, espessura, quantidadeDeDentes, folgaMm, esquerda, sinalDeProjecao: -1);

            // O dentado da última aresta já termina exatamente em (0,0).
            var painel = new PainelDaCaixa(nome, pontos, largura, altura, furos);
            return painel;
        }

        /// <summary>
        /// Monta o Fundo: as arestas compridas recebem o encaixe fêmea da base de Frente/Trás e as
        /// arestas curtas, recuadas da espessura nas pontas, o encaixe fêmea da base das Laterais.
        /// </summary>
        private static PainelDaCaixa GerarPainelDoFundo(
            double comprimentoExterno,
            double larguraExterna,
            double espessura,
            int quantidadeDeDentesBaseFrenteTras,
            int quantidadeDeDentesBaseLateral,
            double folgaMm)
        {
            double l = comprimentoExterno;
            double a = larguraExterna;

            var pontos = new List<Ponto2D> { new Ponto2D(0, 0) };

            // Aresta baixo, de (0,0) até (l,0).
            AdicionarArestaHorizontalComDentes(
                pontos, 0, 0, l, espessura, quantidadeDeDentesBaseFrenteTras, folgaMm,
                PolaridadeDaAresta.Femea, sinalDeProjecao: -1);

            // Aresta direita, de (l,0) até (l,a): encaixe da base da Lateral Direita.
            pontos.Add(new Ponto2D(l, espessura));
            AdicionarArestaVerticalComDentes(
                pontos, l, espessura, a - espessura, espessura, quantidadeDeDentesBaseLateral, folgaMm,
                PolaridadeDaAresta.Femea, sinalDeProjecao: 1);
            pontos.Add(new Ponto2D(l, a));

            // Aresta cima, de (l,a) até (0,a).
            AdicionarArestaHorizontalComDentes(
                pontos, a, l, 0, espessura, quantidadeDeDentesBaseFrenteTras, folgaMm,
                PolaridadeDaAresta.Femea, sinalDeProjecao: 1);
            // Going down the left side, the solid corner comes first, then the joint from a -
            // thickness to thickness.
            pontos.Add(new Ponto2D(0, a - espessura));

            // Aresta esquerda, de (0,a) até (0,0): encaixe da base da Lateral Esquerda.
            AdicionarArestaVerticalComDentes(
                pontos, 0, a - espessura, espessura, espessura, quantidadeDeDentesBaseLateral, folgaMm,
                PolaridadeDaAresta.Femea, sinalDeProjecao: -1);
            pontos.Add(new Ponto2D(0, 0));

            var painel = new PainelDaCaixa("Fundo", pontos, l, a, null);
            return painel;
        }

        /// <summary>
        /// Adiciona o perfil dentado de uma aresta vertical (linha x=xNominal, de yInicio até yFim) com
        /// encaixe por finger joint - dentes macho projetam na direção de sinalDeProjecao, fêmeas são
        /// recortadas no sentido oposto. Reta quando polaridade == Reta.
        /// </summary>
        private static void AdicionarArestaVerticalComDentes(
            List<Ponto2D> pontos,
            double xNominal,
            double yInicio,
            double yFim,
            double espessura,
            int quantidadeDeDentes,
            double folgaMm,
            PolaridadeDaAresta polaridade,
            int sinalDeProjecao)
        {
            // A straight edge adds only the end point, so the calling code still sees the outline
            // continue from there.
            if (polaridade == PolaridadeDaAresta.Reta || quantidadeDeDentes <= 0)
            {
                pontos.Add(new Ponto2D(xNominal, yFim));
                return;
            }

            double intervalo = yFim - yInicio;
            double larguraSegmento = intervalo / quantidadeDeDentes;
            double meiaFolga = folgaMm / 2.0;

            for (int i = 0; i < quantidadeDeDentes; i++)
            {
                double y0 = yInicio + i * larguraSegmento;
                double y1 = yInicio + (i + 1) * larguraSegmento;
                // With an odd count, both the first and last segments are even-indexed, so the
                // ends always carry the tooth or cut.
                bool ehDente = (i % 2 == 0);   // segmentos de índice par levam dente/recorte

                if (!ehDente)
                {
                    pontos.Add(new Ponto2D(xNominal, y1));
                    continue;
                }

                if (polaridade == PolaridadeDaAresta.Macho)
                {
                    // Dente macho projeta pra fora, reduzido em meia folga de cada lado.
                    double y0m = y0 + meiaFolga * Math.Sign(intervalo);
                    // The sign makes the narrowing point inward on edges traced downward. For
                    // example, a 7.07 segment with a 0.2 clearance gives a 6.87 tooth.
                    double y1m = y1 - meiaFolga * Math.Sign(intervalo);
                    pontos.Add(new Ponto2D(xNominal, y0m));
                    pontos.Add(new Ponto2D(xNominal + sinalDeProjecao * espessura, y0m));
                    pontos.Add(new Ponto2D(xNominal + sinalDeProjecao * espessura, y1m));
                    pontos.Add(new Ponto2D(xNominal, y1m));
                    pontos.Add(new Ponto2D(xNominal, y1));
                }
                else
                {
                    // Fêmea - recorte reto do tamanho do segmento; a folga já é descontada no macho.
                    pontos.Add(new Ponto2D(xNominal - sinalDeProjecao * espessura, y0));
                    pontos.Add(new Ponto2D(xNominal - sinalDeProjecao * espessura, y1));
                    pontos.Add(new Ponto2D(xNominal, y1));
                }
            }
        }

        /// <summary>
        /// Adiciona o perfil dentado de uma aresta horizontal (linha y=yNominal, de xInicio até xFim) com
        /// encaixe por finger joint - dentes macho projetam na direção de sinalDeProjecao, fêmeas são
        /// recortadas no sentido oposto. Reta quando polaridade == Reta.
        /// </summary>
        private static void AdicionarArestaHorizontalComDentes(
            List<Ponto2D> pontos,
            double yNominal,
            double xInicio,
            double xFim,
            double espessura,
            int quantidadeDeDentes,
            double folgaMm,
            PolaridadeDaAresta polaridade,
            int sinalDeProjecao)
        {
            if (polaridade == PolaridadeDaAresta.Reta || quantidadeDeDentes <= 0)
            {
                pontos.Add(new Ponto2D(xFim, yNominal));
                return;
            }

            double intervalo = xFim - xInicio;
            double larguraSegmento = intervalo / quantidadeDeDentes;
            double meiaFolga = folgaMm / 2.0;

            for (int i = 0; i < quantidadeDeDentes; i++)
            {
                double x0 = xInicio + i * larguraSegmento;
                double x1 = xInicio + (i + 1) * larguraSegmento;
                // As on the vertical edges, an odd count puts a tooth or cut at both ends of the
                // edge.
                bool ehDente = (i % 2 == 0);   // segmentos de índice par levam dente/recorte

                if (!ehDente)
                {
                    pontos.Add(new Ponto2D(x1, yNominal));
                    continue;
                }

                if (polaridade == PolaridadeDaAresta.Macho)
                {
                    // Dente macho projeta pra fora, reduzido em meia folga de cada lado.
                    double x0m = x0 + meiaFolga * Math.Sign(intervalo);
                    // The sign keeps the narrowing inward when the edge runs from right to left,
                    // as on the Fundo top edge.
                    double x1m = x1 - meiaFolga * Math.Sign(intervalo);
                    pontos.Add(new Ponto2D(x0m, yNominal));
                    pontos.Add(new Ponto2D(x0m, yNominal + sinalDeProjecao * espessura));
                    pontos.Add(new Ponto2D(x1m, yNominal + sinalDeProjecao * espessura));
                    pontos.Add(new Ponto2D(x1m, yNominal));
                    pontos.Add(new Ponto2D(x1, yNominal));
                }
                else
                {
                    // Fêmea - recorte reto do tamanho do segmento; a folga já é descontada no macho.
                    pontos.Add(new Ponto2D(x0, yNominal - sinalDeProjecao * espessura));
                    pontos.Add(new Ponto2D(x1, yNominal - sinalDeProjecao * espessura));
                    pontos.Add(new Ponto2D(x1, yNominal));
                }
            }
        }
    }
}
