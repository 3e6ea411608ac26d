/*
 * Computes, from a map's saved cutting result, the right and left pieces that one reference's
 * knives cut beyond what the nesting placed, per size. It returns an empty list when the result
 * lacks knives or materials, when no material matches the reference, or when that material has
 * remnant or complement pieces. Rows for the same knife, reference and size are merged through the
 * stock key, so the list lines up with how EstoqueDeSobras files leftovers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// O que sobra do corte de um mapa: por numeração, quantas peças direitas/esquerdas a faca
    /// corta a mais do que o encaixe usou. Material com retalhos ou complemento não gera sobra.
    /// </summary>
    public static class SobrasDoCorte
    {
        /// <param name="codigo">Referência da faca que se procura — comparada ignorando maiúsculas/minúsculas e espaços nas pontas.</param>
        public static List<Sobra> Calcular(MapaDeCorte mapa, string codigo)
        {
            var resultado = new List<Sobra>();
            ResultadoGravadoDoMapa gravado = mapa?.Resultado;
            if (gravado?.Facas == null || gravado.Materiais == null) return resultado;
            ResultadoGravadoDoMaterial material = gravado.Materiais.FirstOrDefault(m => Igual(m.Codigo, codigo));
            if (material == null || material.PecasEmRetalhos > 0 || material.PecasComplemento > 0) return resultado;
            foreach (ResultadoGravadoDaFaca faca in gravado.Facas.Where(x => Igual(x.Codigo, codigo) && x.Detalhe != null && x.PecasComplemento == 0))
            {
                // Zero or negative layers count as one, so the per-layer quantities are never
                // multiplied away to nothing.
                int camadas = Math.Max(1, faca.Camadas);
                List<QuantidadePorNumero> aEncaixar = faca.Detalhe.PecasNaPlaca(faca.Pecas, camadas, faca.PecasComplemento);
                List<QuantidadePorNumero> porNumero = faca.Detalhe.PorNumero ?? new List<QuantidadePorNumero>();
                foreach (QuantidadePorNumero quantidade in aEncaixar)
                {
                    QuantidadePorNumero encaixada = porNumero.FirstOrDefault(x => x.Numeracao == quantidade.Numeracao);
                    // Cut pieces are the per-layer quantity times the layers, minus those placed:
                    // 3 right per layer over 4 layers with 10 placed leaves 2, and a negative
                    // difference is clamped to 0.
                    int direito = Math.Max(0, quantidade.Direito * camadas - (encaixada?.Direito ?? 0));
                    int esquerdo = Math.Max(0, quantidade.Esquerdo * camadas - (encaixada?.Esquerdo ?? 0));
                    if (direito + esquerdo <= 0) continue;
                    string fac = (faca.Faca ?? "").Trim();
                    // A name starting with "[REP " is cut to the text after the first "] ", so it
                    // shares keys with the plain knife name.
                    if (fac.StartsWith("[REP ", StringComparison.OrdinalIgnoreCase) && fac.IndexOf("] ", StringComparison.Ordinal) > 0)
                        fac = fac.Substring(fac.IndexOf("] ", StringComparison.Ordinal) + 2).Trim();
                    // Matching goes through EstoqueDeSobras.Chave, so trimming, letter case and
                    // repeated inner spaces do not split rows.
                    Sobra existente = resultado.FirstOrDefault(x => EstoqueDeSobras.Chave(x.Faca, x.Codigo, x.Numeracao) == EstoqueDeSobras.Chave(fac, faca.Codigo, quantidade.Numeracao));
                    if (existente != null) { existente.Direito += direito; existente.Esquerdo += esquerdo; }
                    else resultado.Add(new Sobra { Faca = fac, Codigo = (faca.Codigo ?? "").Trim(), Numeracao = quantidade.Numeracao, Direito = direito, Esquerdo = esquerdo });
                }
            }
            return resultado;
        }

        /// <summary>
        /// Null counts as empty, both sides are trimmed and case is ignored.
        /// </summary>
        private static bool Igual(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public class Sobra
        {
            public string Faca { get; set; }
            public string Codigo { get; set; }
            public int Numeracao { get; set; }
            public int Direito { get; set; }
            public int Esquerdo { get; set; }
            public int Total { get { return Direito + Esquerdo; } }
        }
    }
}
