using System.Collections.Generic;

namespace BridaRix.Domain.Projetos
{
    /// <summary>
    /// A configuração da empresa, gravada em _IS\config.json dentro do diretório de trabalho e
    /// lida por todas as máquinas. Os valores iniciais são os padrões de um diretório recém-preparado.
    /// </summary>
    public class ConfiguracaoCompartilhadaDeProjetosModel
    {
        /// <summary>Subpastas criadas em cada projeto novo.</summary>
        public List<string> Subpastas { get; set; } = SubpastasPadrao();

        /// <summary>Andamentos possíveis de um projeto; o primeiro é o de um projeto novo.</summary>
        public List<string> Status { get; set; } = StatusPadrao();

        /// <summary>Regra do nome do desenho principal de cada modelo (ver DesenhoPrincipal.Campos).</summary>
        public string RegraDoDesenhoPrincipal { get; set; } = "{Modelo}_EscalaPreparada";

        /// <summary>
        /// A subpasta do projeto que recebe cada tipo de desenho; null = a própria pasta do projeto.
        /// </summary>
        public string SubpastaDeModelagem { get; set; } = "Modelagem";
        public string SubpastaDeCortes { get; set; } = "Cortes";
        public string SubpastaDeMapas { get; set; } = "Mapas";
        public string SubpastaDeRelatorios { get; set; } = "Relatorios";

        /// <summary>Quem gravou por último, e quando (hora local, "yyyy-MM-dd HH:mm:ss").</summary>
        public string AlteradoPor { get; set; }
        public string AlteradoEm { get; set; }

        /// <summary>Largura do material quando o cadastro não diz outra.</summary>
        public double LarguraPadraoDoMaterialMm { get; set; } = 1380;

        /// <summary>Comprimento máximo de uma placa; acima dele, rolo.</summary>
        public double LimiteDePlacaMm { get; set; } = 4500;

        /// <summary>Diferença aceita entre o consumo do PCP e o do encaixe.</summary>
        public double ToleranciaDeConsumoPercentual { get; set; } = 3;

        /// <summary>Sobra em cada ponta da placa, somada ao consumo; 0 = sem ancoragem.</summary>
        public double AncoragemMm { get; set; } = 25;

        /// <summary>Quantas ordens o encaixe tenta (1 a 200).</summary>
        public int TentativasDoEncaixe { get; set; } = 10;

        /// <summary>Versão do formato do arquivo.</summary>
        public int VersaoConfig { get; set; } = 1;

        public bool SoMapaDeCortePadrao { get; set; }
        public bool EncaixePorFacaPadrao { get; set; }

        /// <summary>As pastas da Produção (máquinas de corte, mapas, relatórios).</summary>
        public ConfiguracaoDaProducao Producao { get; set; } = new ConfiguracaoDaProducao();

        public static List<string> StatusPadrao()
        {
            return new List<string> { "Em desenvolvimento", "Em aprovação", "Aprovado", "Em produção", "Arquivado" };
        }

        public static List<string> SubpastasPadrao()
        {
            return new List<string> { "Modelagem", "Cortes", "Mapas", "Relatorios" };
        }
    }
}
