using System;
using System.Collections.Generic;

namespace BridaRix.Domain.Dados
{
    /// <summary>As preferências da tela de dados.</summary>
    public class PreferenciasDeDados
    {
        /// <summary>Pasta onde o backup cai.</summary>
        public string PastaDeBackups { get; set; }
        /// <summary>
        /// Defaults are 30 and 15 days.
        /// </summary>
        public int DiasDaLixeira { get; set; } = 30;
        public int DiasDoDiagnostico { get; set; } = 15;
        /// <summary>Data (yyyy-MM-dd HH:mm:ss) e nome do último backup feito.</summary>
        public string UltimoBackupEm { get; set; }
        public string UltimoBackupArquivo { get; set; }
        /// <summary>A agenda do backup automático.</summary>
        public AgendaDeBackup Agenda { get; set; } = new AgendaDeBackup();
    }

    /// <summary>
    /// A agenda do backup automático: em que dias e a que hora ele roda e o que leva.
    /// </summary>
    public class AgendaDeBackup
    {
        /// <summary>O tipo dos backups que esta agenda cria, para não misturar com os feitos à mão.</summary>
        public const string TipoAutomatico = "Automatico";

        /// <summary>Se a agenda está ligada.</summary>
        public bool Ativo { get; set; }
        /// <summary>
        /// Values are DayOfWeek numbers, 0 = Sunday, as compared in UltimoHorario and indexed in
        /// NomesCurtos. The default is Monday to Friday.
        /// </summary>
        public System.Collections.Generic.List<int> DiasDaSemana { get; set; } = new System.Collections.Generic.List<int>() { 1, 2, 3, 4, 5 };
        /// <summary>Hora do dia de cada backup da agenda, no formato HH:mm (00:00 a 23:59).</summary>
        public string Hora { get; set; } = "12:00";
        public bool Configuracoes { get; set; } = true;
        public bool Cadastros { get; set; } = true;
        public bool DadosDosProjetos { get; set; } = true;
        public bool ProjetosCompletos { get; set; }
        public bool DadosDaProducao { get; set; } = true;
        public bool ProducaoCompleta { get; set; }
        /// <summary>Quantos backups automáticos guardar.</summary>
        public int ManterUltimos { get; set; } = 10;
        /// <summary>Quando e como foi a última execução da agenda.</summary>
        public string UltimaExecucaoEm { get; set; }
        public string UltimoResultado { get; set; }
        public bool UltimaFalhou { get; set; }
        /// <summary>Quando a agenda foi ligada; horários anteriores a isto não são cobrados.</summary>
        public string AtivadaEm { get; set; }

        /// <summary>
        /// Choosing a complete copy forces the matching data flag on, so a complete-projects-only
        /// schedule still sets DadosDosProjetos.
        /// </summary>
        public OpcoesDeBackup Opcoes() => new OpcoesDeBackup
        {
            Tipo = TipoAutomatico,
            Configuracoes = Configuracoes,
            Cadastros = Cadastros,
            DadosDosProjetos = DadosDosProjetos || ProjetosCompletos,
            ProjetosCompletos = ProjetosCompletos,
            DadosDaProducao = DadosDaProducao || ProducaoCompleta,
            ProducaoCompleta = ProducaoCompleta
        };

        /// <summary>A <see cref="Hora"/> como horário do dia (null se não for um horário válido).</summary>
        public System.TimeSpan? HoraDoDia()
        {
            // Accepts "9:05" and "09:05" with surrounding spaces trimmed. A null or unparseable
            // text gives null.
            if (System.TimeSpan.TryParseExact((Hora ?? "").Trim(), new[] { "hh\\:mm", "h\\:mm" },
                System.Globalization.CultureInfo.InvariantCulture, out System.TimeSpan t) && t < System.TimeSpan.FromDays(1))
            {
                return t;
            }

            return null;
        }

        /// <summary>O último dia+hora, de hoje até 7 dias atrás, em que o backup da agenda deveria ter rodado.</summary>
        public System.DateTime? UltimoHorario(System.DateTime agora)
        {
            System.TimeSpan? hora = HoraDoDia();
            if (!hora.HasValue || DiasDaSemana == null || DiasDaSemana.Count == 0)
            {
                return null;
            }

            // Zero to seven inclusive is eight days, so the same weekday one week back is reached.
            // With only Monday set, at Monday 11:00 and a 12:00 schedule, this returns the
            // previous Monday at 12:00.
            for (int dias = 0; dias <= 7; dias++)
            {
                var dia = agora.Date.AddDays(-dias);
                var candidato = dia + hora.Value;
                // A slot exactly equal to agora counts as already passed.
                if (candidato <= agora && DiasDaSemana.Contains((int)dia.DayOfWeek))
                {
                    return candidato;
                }
            }

            return null;
        }

        /// <summary>O próximo dia+hora, de hoje a 7 dias adiante: "Próximo" da tela.</summary>
        public System.DateTime? ProximoHorario(System.DateTime agora)
        {
            System.TimeSpan? hora = HoraDoDia();
            if (!hora.HasValue || DiasDaSemana == null || DiasDaSemana.Count == 0)
            {
                return null;
            }

            // A slot exactly equal to agora is not "next". With only Monday set, at Monday 12:00
            // and a 12:00 schedule, this returns the following Monday.
            for (int dias = 0; dias <= 7; dias++)
            {
                var dia = agora.Date.AddDays(dias);
                var candidato = dia + hora.Value;
                if (candidato > agora && DiasDaSemana.Contains((int)dia.DayOfWeek))
                {
                    return candidato;
                }
            }

            return null;
        }

        /// <summary>Se a agenda está ligada e o último dia+hora dela é posterior à última execução e à ativação.</summary>
        public bool Vencida(System.DateTime agora)
        {
            if (!Ativo)
            {
                return false;
            }

            System.DateTime? ultimo = UltimoHorario(agora);
            if (!ultimo.HasValue)
            {
                return false;
            }

            // Takes the later of the last run and the activation, ignoring texts that do not
            // parse. If neither parses, MinValue is used, so any past slot is due.
            var feito = System.Linq.Enumerable.Max(System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(new System.DateTime?[] { Data(UltimaExecucaoEm), Data(AtivadaEm) }, d => d.HasValue),
                d => d.Value), System.DateTime.MinValue));
            // Strictly greater: a run recorded at the slot's exact time does not make it due
            // again.
            return ultimo.Value > feito;
        }

        /// <summary>
        /// Only the exact invariant format "yyyy-MM-dd HH:mm:ss" parses; any other text gives null.
        /// </summary>
        public static System.DateTime? Data(string texto) =>
            System.DateTime.TryParseExact(texto ?? "", "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out System.DateTime d) ? d : (System.DateTime?)null;

        public static string Texto(System.DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>"seg, ter às 12:00" / "todos os dias às 18:30" — para o rodapé da tela.</summary>
        public string Descrever()
        {
            // Values must be 0–6 or indexing NomesCurtos throws. A null list produces only " às "
            // plus the hour.
            var dias = System.Linq.Enumerable.Distinct(DiasDaSemana ?? new System.Collections.Generic.List<int>());
            string quando = System.Linq.Enumerable.Count(dias) == 7 ? "todos os dias"
                : System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.OrderBy(dias, d => d), new[] { 1, 2, 3, 4, 5 })
                    ? "de segunda a sexta"
                    : string.Join(", ", System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy(dias, d => d), d => NomesCurtos[d]));
            return quando + " às " + Hora;
        }

        /// <summary>O que cada backup da agenda leva: "configurações, cadastros, dados dos projetos, dados da produção".</summary>
        public string DescreverConteudo()
        {
            var partes = new System.Collections.Generic.List<string>();
            if (Configuracoes)
            {
                partes.Add("configurações");
            }

            if (Cadastros)
            {
                partes.Add("cadastros");
            }

            // The complete option is named instead of the data-only one when both are set.
            if (ProjetosCompletos)
            {
                partes.Add("projetos completos");
            }
            else if (DadosDosProjetos)
            {
                partes.Add("dados dos projetos");
            }

            if (ProducaoCompleta)
            {
                partes.Add("produção completa");
            }
            else if (DadosDaProducao)
            {
                partes.Add("dados da produção");
            }

            return partes.Count == 0 ? "nada" : string.Join(", ", partes);
        }

        /// <summary>Dom..sáb (índice = DayOfWeek).</summary>
        public static readonly string[] NomesCurtos = { "dom", "seg", "ter", "qua", "qui", "sex", "sáb" };
    }
}
