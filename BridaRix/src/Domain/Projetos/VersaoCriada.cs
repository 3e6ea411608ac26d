namespace BridaRix.Domain.Projetos
{
    /// <summary>
    /// Uma versão do desenho criada no projeto: o número dela e o arquivo.
    /// </summary>
    public class VersaoCriada
    {
        /// <summary>
        /// Padded to three digits; from 1000 on the label simply grows.
        /// </summary>
        public int Numero { get; set; }
        public string Caminho { get; set; }

        /// <summary>O número como aparece na tela: v001, v002...</summary>
        public string Rotulo => "v" + Numero.ToString("000");
    }
}
