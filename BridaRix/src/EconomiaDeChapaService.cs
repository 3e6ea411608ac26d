using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

using BridaRix.Domain.Consumo;

namespace BridaRix
{
	/// <summary>Lê e grava o histórico de economias de chapa (economia.jsonl).</summary>
	/// <remarks>
	/// <para>O arquivo fica na pasta do sistema <c>_IS</c> do diretório de trabalho e é gravado por
	/// <see cref="GravacaoSeguraDeArquivo"/> - arquivo inteiro por vez. Gravar de novo o mesmo mapa NÃO
	/// duplica: as entradas dele são substituídas.</para>
	/// <para>Falhar ao gravar não pode pôr o lote a perder, então a exceção é engolida.</para>
	/// </remarks>
	public class EconomiaDeChapaService
	{
		/// <summary>
		/// One JSON object per line, each line holding one material of one map; a rewrite replaces
		/// the whole file, never appends.
		/// </summary>
		public const string NomeArquivo = "economia.jsonl";

		private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		/// <summary>Caminho do arquivo, ou null se a pasta do sistema não for informada.</summary>
		public static string Caminho(string pastaDoSistema)
		{
			return string.IsNullOrWhiteSpace(pastaDoSistema)
				? null : Path.Combine(pastaDoSistema, NomeArquivo);
		}

		/// <summary>
		/// Grava as jazidas do mapa no histórico. Idempotente: a mesma chave (GUID do mapa,
		/// número como reserva) tira as entradas anteriores e grava as novas por cima - rodar de
		/// novo, ou no mesmo mapa depois de limpar e remontar a mesa, substitui em vez de somar
		/// em dobro.
		/// </summary>
		public void Registrar(
			string pastaDoSistema, string mapaGuid, string mapaNumero, string projeto, string maquina,
			DateTime quando, IEnumerable<MaterialEconomizado> materiais)
		{
			var caminho = Caminho(pastaDoSistema);
			if (caminho == null || materiais == null) return;

			// The map GUID wins over the number, so a map saved first by number and later with a
			// GUID gets two keys and is not replaced.
			var chave = PrimeiroNaoVazio(mapaGuid, mapaNumero);
			if (string.IsNullOrWhiteSpace(chave)) return;

			var novas = new List<LinhaDeEconomia>();
			foreach (var m in materiais)
			{
				if (m == null) continue;
				if (!m.MlCalculado.HasValue) continue;      // sem consumo calculado: sem número honesto

				// Sem o consumo da LISTA (MlPcp == 0) não existe "de", logo não existe economia
				// CALCULADA. Fica de fora, sem inventar medida.
				if (m.MlPcp <= 0) continue;

				// Example: list 120.5 m, calculated 118.2 m gives 2.3 m saved; at 1250 mm width
				// that is 2.3 × 1.25 = 2.875 m².
				double economia = m.MlPcp - m.MlCalculado.Value;      // pode ser negativa (mesa gastou mais)
				novas.Add(new LinhaDeEconomia
				{
					Data = quando.ToString("yyyy-MM-dd", Inv),
					MapaChave = chave,
					Mapa = mapaNumero,
					Projeto = projeto,
					Material = m.Material,
					LarguraMm = m.LarguraMm,
					MlPcp = Arredondar(m.MlPcp),
					MlCalculado = Arredondar(m.MlCalculado.Value),
					EconomiaMl = Arredondar(economia),
					M2 = Arredondar(economia * m.LarguraMm / 1000.0),
					Maquina = maquina,
				});
			}
			// Nothing to record leaves the file untouched, so earlier entries for this map survive
			// rather than being wiped.
			if (novas.Count == 0) return;

			try
			{
				// Regrava o arquivo inteiro: tira o que for deste mapa (troca, não soma) e põe o
				// novo no lugar, na ordem do histórico.
				var linhas = Ler(pastaDoSistema, true).Where(l =>
					!string.Equals(l.MapaChave, chave, StringComparison.OrdinalIgnoreCase)).ToList();
				linhas.AddRange(novas);
				Gravar(caminho, linhas);
			}
			catch (Exception) { /* silencioso: registrar a economia é BÔNUS, nunca pode falhar caro */ }
		}

		/// <summary>Lê todo o histórico. Tolera linhas corrompidas (uma linha quebrada não esconde as outras).</summary>
		public IList<LinhaDeEconomia> Ler(string pastaDoSistema)
		{
			return Ler(pastaDoSistema, false);
		}

		private IList<LinhaDeEconomia> Ler(string pastaDoSistema, bool falharSeIlegivel)
		{
			var lista = new List<LinhaDeEconomia>();
			var caminho = Caminho(pastaDoSistema);
			if (caminho == null || !File.Exists(caminho)) return lista;

			var ser = new JavaScriptSerializer();
			string[] linhas;
			try { linhas = File.ReadAllLines(caminho); }
			catch (Exception) { if (falharSeIlegivel) throw; return lista; }

			foreach (var l in linhas)
			{
				if (string.IsNullOrWhiteSpace(l)) continue;
				try
				{
					var item = ser.Deserialize<LinhaDeEconomia>(l);
					if (item != null) lista.Add(item);
				}
				catch (Exception) { /* linha corrompida: pula, não derruba o relatório */ }
			}
			return lista;
		}

		/// <summary>
		/// Resumo por mês do intervalo (datas inclusivas; null = aberto).
		/// O mês é o prefixo "yyyy-MM" da Data da linha.
		/// </summary>
		public ResumoDeEconomia Resumo(string pastaDoSistema, DateTime? de = null, DateTime? ate = null)
		{
			var dentro = Ler(pastaDoSistema).Where(l =>
			{
				DateTime d;
				// Lines with a malformed date are left out of both the monthly and the overall
				// totals, not counted as zero.
				if (!DateTime.TryParseExact(l.Data, "yyyy-MM-dd", Inv, DateTimeStyles.None, out d)) return false;
				if (de.HasValue && d.Date < de.Value.Date) return false;
				if (ate.HasValue && d.Date > ate.Value.Date) return false;
				return true;
			}).ToList();

			var r = new ResumoDeEconomia();

			// Rows are grouped by the "yyyy-MM" text; the descending ordinal sort then puts the
			// newest month first because that format sorts like the date.
			r.Meses = dentro
				.GroupBy(l => l.Data.Length >= 7 ? l.Data.Substring(0, 7) : l.Data)
				.Select(g =>
				{
					var pcp = g.Sum(x => x.MlPcp);
					var eco = g.Sum(x => x.EconomiaMl);
					var m = new ResumoMensal
					{
						Mes = g.Key,
						Mapas = g.Select(x => x.MapaChave).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
						MlPcp = Arredondar(pcp),
						MlCalculado = Arredondar(g.Sum(x => x.MlCalculado)),
						EconomiaMl = Arredondar(eco),
						M2 = Arredondar(g.Sum(x => x.M2)),
						FracaoEconomia = Fracao(eco, pcp),
					};
					return m;
				})
				.OrderByDescending(m => m.Mes, StringComparer.Ordinal)
				.ToList();

			r.Mapas = dentro.Select(x => x.MapaChave).Distinct(StringComparer.OrdinalIgnoreCase).Count();
			r.MlPcp = Arredondar(dentro.Sum(x => x.MlPcp));
			r.MlCalculado = Arredondar(dentro.Sum(x => x.MlCalculado));
			r.EconomiaMl = Arredondar(dentro.Sum(x => x.EconomiaMl));
			r.M2 = Arredondar(dentro.Sum(x => x.M2));
			// The fraction is taken from unrounded sums, so it may differ slightly from EconomiaMl
			// / MlPcp as shown.
			r.FracaoEconomia = Fracao(dentro.Sum(x => x.EconomiaMl), dentro.Sum(x => x.MlPcp));
			return r;
		}

		private static void Gravar(string caminho, List<LinhaDeEconomia> linhas)
		{
			var ser = new JavaScriptSerializer();
			var sb = new StringBuilder();
			foreach (var l in linhas) sb.Append(ser.Serialize(l)).Append('\n');
			GravacaoSeguraDeArquivo.GravarTexto(caminho, sb.ToString());
		}

		/// <summary>
		/// An empty or zero list consumption gives 0, not NaN or infinity.
		/// </summary>
		private static double Fracao(double economia, double pcp) { return pcp > 0 ? economia / pcp : 0; }
		/// <summary>
		/// Three decimals, halves away from zero: 0.0005 becomes 0.001.
		/// </summary>
		private static double Arredondar(double v) { return Math.Round(v, 3, MidpointRounding.AwayFromZero); }
		private static string PrimeiroNaoVazio(string a, string b)
		{
			if (!string.IsNullOrWhiteSpace(a)) return a.Trim();
			if (!string.IsNullOrWhiteSpace(b)) return b.Trim();
			return null;
		}

		/// <summary>Pasta do sistema (_IS) a partir do diretório de trabalho.</summary>
		public static string PastaDoSistemaDe(string raizDoDiretorioDeTrabalho)
		{
			return string.IsNullOrWhiteSpace(raizDoDiretorioDeTrabalho)
				? null : Path.Combine(raizDoDiretorioDeTrabalho, "_IS");
		}
	}
}
