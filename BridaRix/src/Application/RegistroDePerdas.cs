using System;
using System.Globalization;

namespace BridaRix.Application
{
    /// <summary>Uma peça perdida na produção, a repor.</summary>
    public class PerdaDePeca
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string GuidDoMapa { get; set; }
        public string Mapa { get; set; }
        public string Talao { get; set; }
        public string Modelo { get; set; }
        public string Faca { get; set; }
        public string Codigo { get; set; }
        public string Material { get; set; }
        public string TipoDePeca { get; set; }
        public int Numeracao { get; set; }
        public int Direito { get; set; }
        public int Esquerdo { get; set; }
        public string Motivo { get; set; }
        public string Observacao { get; set; }
        public string Situacao { get; set; } = "Pendente";
        public string Quando { get; set; }
        public string Quem { get; set; }

        // o que aconteceu depois de registrada: onde foi reposta, se foi carona num mapa, se veio do estoque
        public string RepostaNoMapa { get; set; }
        public string RepostaEm { get; set; }
        public string RepostaPeloEstoque { get; set; }
        public string CaronaNoMapa { get; set; }
        public string CaronaGuid { get; set; }

        /// <summary>
        /// Negative counts add nothing, so a bad entry cannot reduce the total below zero.
        /// </summary>
        public int Total => Math.Max(0, Direito) + Math.Max(0, Esquerdo);

        /// <summary>Quantos dias faltam para o prazo, contando de hoje (negativo se já passou).</summary>
        public int? DiasParaOPrazo(int dias, DateTime hoje)
        {
            var prazo = Prazo(dias);
            // Both dates are at midnight, so the difference is whole days; registered on a Monday
            // with 3 days and checked on Friday gives -1.
            return prazo == null ? (int?)null : (int)Math.Floor((prazo.Value - hoje.Date).TotalDays);
        }

        /// <summary>Uma linha para a lista de perdas: mapa, faca, peça, quantidades e o prazo.</summary>
        public string Resumo(int dias, DateTime hoje)
        {
            var faltam = DiasParaOPrazo(dias, hoje);
            var prazo = faltam == null ? "" : faltam < 0 ? " - prazo vencido há " + (-faltam) + " dia(s)"
                : faltam == 0 ? " - prazo vence hoje" : " - faltam " + faltam + " dia(s)";
            return "  Mapa " + Mapa + " · " + Faca + " · " + TipoDePeca + " nº " + Numeracao
                + ": " + Direito + " D + " + Esquerdo + " E" + prazo;
        }

        /// <summary>O último dia para repor (registro do dia + prazo em dias).</summary>
        public DateTime? Prazo(int dias)
        {
            DateTime quando;
            // Only the exact pattern with seconds in invariant culture is accepted; any other
            // format, or a null time, yields no deadline rather than an error.
            if (!DateTime.TryParseExact(Quando ?? "", "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out quando)) return null;
            // A negative number of days is treated as zero, so the deadline is never before the
            // day of registration.
            return quando.Date.AddDays(Math.Max(0, dias));
        }
    }

    /// <summary>
    /// O registro das peças perdidas na produção, com o prazo de reposição em dias, comum a todos os
    /// registros.
    /// </summary>
    public class RegistroDePerdas
    {
        /// <summary>
        /// A single deadline in days shared by every loss in the record; each loss computes its own
        /// date from it.
        /// </summary>
        public int PrazoEmDias { get; set; } = 3;
        public System.Collections.Generic.List<PerdaDePeca> Perdas { get; set; } = new System.Collections.Generic.List<PerdaDePeca>();
    }
}
