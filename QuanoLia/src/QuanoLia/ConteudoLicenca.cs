using System;
using System.Collections.Generic;

namespace QuanoLia
{
    /// <summary>
    /// O que está escrito dentro de uma licença assinada, já conferida por <see cref="ArquivoDeLicenca.LerVerificado"/>.
    /// </summary>
    /// <remarks>Todas as datas estão em hora universal (UTC).</remarks>
    public sealed class ConteudoLicenca
    {
        /// <summary>A chave comprada; <c>null</c> num teste gratuito.</summary>
        public string Chave { get; set; }

        /// <summary>A impressão digital (<see cref="ImpressaoDigitalDoPc.Hash"/>) do computador a que a licença pertence.</summary>
        public string Pc { get; set; }

        /// <summary>Nome de quem comprou.</summary>
        public string Titular { get; set; }

        /// <summary>True para o teste gratuito.</summary>
        public bool EhTeste { get; set; }

        /// <summary>True para assinatura (paga por período); false para licença perpétua.</summary>
        public bool EhAssinatura { get; set; }

        /// <summary>Quando o servidor assinou esta licença.</summary>
        public DateTime EmitidaEm { get; set; }

        /// <summary>Até quando a licença vale sem falar de novo com o servidor (o fim do teste, num teste).</summary>
        public DateTime ConcessaoAte { get; set; }

        /// <summary>Fim da assinatura; <c>null</c> quando não vence.</summary>
        public DateTime? ValidaAte { get; set; }

        /// <summary>Numa licença perpétua, a data até a qual as versões novas estão incluídas; <c>null</c> sem limite.</summary>
        public DateTime? AtualizacoesAte { get; set; }

        /// <summary>Ids dos módulos incluídos. Nunca <c>null</c>.</summary>
        public List<string> Modulos { get; set; } = new List<string>();
    }
}
