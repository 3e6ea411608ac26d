using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BridaRix.Domain.Projetos
{
    /// <summary>
    /// O desenho principal (matriz/gabarito) de cada modelo: o .cdr marcado na ficha do projeto ou,
    /// enquanto não foi marcado, o que tem o nome dado pela regra da configuração, ex.:
    /// "{Modelo}_EscalaPreparada" → "AJ1_EscalaPreparada.cdr".
    /// </summary>
    public static class DesenhoPrincipal
    {
        private const string RegraPadrao = "{Modelo}_EscalaPreparada";
        private const string Extensao = ".cdr";

        /// <summary>Os campos que a regra aceita: código → nome mostrado ao usuário.</summary>
        public static readonly IReadOnlyDictionary<string, string> Campos = new Dictionary<string, string>
        {
            { "{Modelo}", "Modelo" },
            { "{Descricao}", "Descrição" },
            { "{Cliente}", "Cliente" },
            { "{Colecao}", "Coleção" },
        };

        private static readonly Regex Marcador = new Regex(@"\{[^{}]*\}");

        public static bool ValidarRegra(string regra, out string erro)
        {
            erro = null;
            if (string.IsNullOrWhiteSpace(regra))
            {
                erro = "Desenho principal: a regra do nome não pode ficar vazia.";
                return false;
            }
            foreach (Match m in Marcador.Matches(regra))
            {
                if (!Campos.ContainsKey(m.Value))
                {
                    erro = "Desenho principal: campo desconhecido " + m.Value + " (use "
                        + string.Join(", ", Campos.Keys) + ").";
                    return false;
                }
            }
            string fixo = Marcador.Replace(regra, "");
            if (fixo.IndexOf('{') >= 0 || fixo.IndexOf('}') >= 0)
            {
                erro = "Desenho principal: chave { ou } sem par na regra.";
                return false;
            }
            char proibido = fixo.FirstOrDefault(ValidacaoDeNomes.Proibido);
            if (proibido != default(char))
            {
                erro = "Desenho principal: a regra não pode ter o caractere \"" + proibido + "\".";
                return false;
            }
            return true;
        }

        /// <summary>O nome do arquivo (com .cdr) que a regra dá ao modelo. Regra inválida ou vazia: a padrão.</summary>
        public static string NomeEsperado(string regra, string modelo, Projeto projeto)
        {
            string usada = ValidarRegra(regra, out _) ? regra.Trim() : RegraPadrao;
            string nome = Marcador.Replace(usada, m => ValorDoCampo(m.Value, modelo, projeto));
            // Um campo vazio ou com caractere proibido não pode estragar o nome do arquivo.
            nome = new string(nome.Select(c => ValidacaoDeNomes.Proibido(c) ? '_' : c).ToArray()).Trim();
            return nome + Extensao;
        }

        private static string ValorDoCampo(string codigo, string modelo, Projeto projeto)
        {
            switch (codigo)
            {
                case "{Modelo}": return (!string.IsNullOrWhiteSpace(modelo) ? modelo : projeto?.Modelo ?? "").Trim();
                case "{Descricao}": return (projeto?.Descricao ?? "").Trim();
                case "{Cliente}": return (projeto?.Cliente ?? "").Trim();
                case "{Colecao}": return (projeto?.Colecao ?? "").Trim();
                default: return "";
            }
        }

        /// <summary>O caminho completo do desenho marcado na ficha; null quando nada foi marcado.</summary>
        public static string CaminhoDaFicha(string pasta, Projeto projeto)
        {
            string marcado = projeto?.DesenhoPrincipal;
            if (string.IsNullOrWhiteSpace(marcado)) return null;
            if (Path.IsPathRooted(marcado) || string.IsNullOrWhiteSpace(pasta)) return marcado;
            return Path.Combine(pasta, marcado);
        }

        /// <summary>
        /// O valor gravado na ficha: relativo à pasta do projeto quando o arquivo está dentro dela
        /// (a pasta pode mudar de lugar), senão o caminho completo.
        /// </summary>
        public static string ParaFicha(string pasta, string caminho)
        {
            if (string.IsNullOrWhiteSpace(caminho)) return null;
            if (string.IsNullOrWhiteSpace(pasta)) return caminho;
            string completo = Path.GetFullPath(caminho);
            string pastaComBarra = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            return completo.StartsWith(pastaComBarra, StringComparison.OrdinalIgnoreCase)
                ? completo.Substring(pastaComBarra.Length)
                : completo;
        }

        /// <summary>
        /// O desenho principal do modelo: o marcado na ficha (se o arquivo existe); senão o que tem o
        /// nome da regra na pasta de modelagem ou na do projeto; senão null.
        /// </summary>
        public static string Localizar(string pasta, string pastaModelagem, Projeto projeto, string modelo, string regra)
        {
            string marcado = CaminhoDaFicha(pasta, projeto);
            if (marcado != null && File.Exists(marcado)) return marcado;

            string nome = NomeEsperado(regra, modelo, projeto);
            foreach (string onde in new[] { pastaModelagem, pasta })
            {
                if (string.IsNullOrWhiteSpace(onde)) continue;
                string candidato = Path.Combine(onde, nome);
                if (File.Exists(candidato)) return candidato;
            }
            return null;
        }
    }
}
