using System;
using System.Collections.Generic;
using System.Linq;
using BridaRix.Domain.Projetos;

namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// O vocabulário do modelo tirado dos mapas de corte que ele já teve e do
    /// cadastro de materiais: números permitidos, códigos, materiais e facas
    /// usados. Serve para avisar quando um campo da tela tem um dado que
    /// nenhum mapa do modelo conhece, e para achar um uso já feito de uma faca.
    ///
    /// Em cada consulta vale o primeiro registro visto: os mapas do modelo
    /// antes do cadastro.
    /// </summary>
    public class CatalogoDoMapa
    {
        public List<int> Numeros { get; private set; } = new List<int>();
        public List<string> Codigos { get; private set; } = new List<string>();
        public List<string> Materiais { get; private set; } = new List<string>();
        public List<string> Facas { get; private set; } = new List<string>();

        private readonly Dictionary<string, string> _materialDoCodigo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _codigoDoMaterial = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _unidadeDoMaterial = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ItemDoMapa> _usosDeFaca = new List<ItemDoMapa>();

        // Códigos vistos sem material e materiais vistos sem código.
        private readonly HashSet<string> _codigosSemMaterial = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _materiaisSemCodigo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Monta o catálogo: números da ficha do modelo e das grades dos mapas
        /// (14 a 47 quando não há nenhum), mais tudo que os mapas do projeto já
        /// usaram, mais os materiais do cadastro.
        /// </summary>
        public static CatalogoDoMapa Montar(ProjetoEncontrado projeto,
                                            IEnumerable<MapaDeCorte> bases,
                                            IEnumerable<MaterialDeCorte> cadastro)
        {
            var c = new CatalogoDoMapa();
            Projeto p = projeto?.Projeto;

            // SortedSet merges the sheet numbers with the grid numbers and keeps them in ascending
            // order.
            var numeros = new SortedSet<int>();
            if (p?.NumeracaoInicial != null && p?.NumeracaoFinal != null)
                for (int n = p.NumeracaoInicial.Value; n <= p.NumeracaoFinal.Value; n++) numeros.Add(n);

            var propria = (bases ?? Enumerable.Empty<MapaDeCorte>()).Where(b => b != null).ToList();
            foreach (var b in propria)
                foreach (var g in b.Grade ?? new List<ItemDaGrade>()) numeros.Add(g.Numeracao);
            // The 14..47 default applies only when neither the sheet nor the grids gave a number.
            // The final filter still drops anything outside that range.
            if (numeros.Count == 0) for (int n = 14; n <= 47; n++) numeros.Add(n);
            c.Numeros = numeros.Where(n => n >= 14 && n <= 47).ToList();

            // Maps are registered before the register of materials, and Registrar keeps the first
            // value seen, so what the model actually used overrides the register.
            foreach (var m in propria.SelectMany(b => b.Itens ?? new List<ItemDoMapa>()))
            {
                c.Registrar(m.Codigo, m.Material, m.Unidade);
                if (!string.IsNullOrWhiteSpace(m.Faca)) c._usosDeFaca.Add(m);
            }

            // O cadastro completa o que os mapas não trouxeram.
            foreach (var m in cadastro ?? Enumerable.Empty<MaterialDeCorte>())
                c.Registrar(m.Codigo, m.Descricao, m.Unidade);

            // A code seen only without a material, or in both situations, still appears once in
            // the list, because of the case-insensitive Distinct.
            c.Codigos  = c._materialDoCodigo.Keys.Concat(c._codigosSemMaterial)
                                 .Distinct(StringComparer.OrdinalIgnoreCase)
                                 .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
            c.Materiais = c._codigoDoMaterial.Keys.Concat(c._materiaisSemCodigo)
                                 .Distinct(StringComparer.OrdinalIgnoreCase)
                                 .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
            c.Facas = c._usosDeFaca.Select(i => i.Faca.Trim())
                                 .Distinct(StringComparer.OrdinalIgnoreCase)
                                 .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
            return c;
        }

        /// <summary>
        /// The first pairing seen wins in both directions. A material with two codes therefore maps
        /// back only to the first one.
        /// </summary>
        private void Registrar(string codigo, string material, string unidade)
        {
            codigo   = Texto(codigo);
            material = Texto(material);
            // "CONF" não é código de material.
            if (string.Equals(codigo, "CONF", StringComparison.OrdinalIgnoreCase)) return;

            if (codigo != null && material != null)
            {
                // Codes and materials are paired only when both are present. Half-filled entries
                // go only to the sets.
                if (!_materialDoCodigo.ContainsKey(codigo))     _materialDoCodigo[codigo] = material;
                if (!_codigoDoMaterial.ContainsKey(material))   _codigoDoMaterial[material] = codigo;
            }
            else if (codigo   != null) _codigosSemMaterial.Add(codigo);
            else if (material != null) _materiaisSemCodigo.Add(material);

            // The unit is stored under both the code and the name, so UnidadeDe can find it by
            // either. Here too the first unit seen wins.
            string un = UnidadesDeConsumo.Normalizar(unidade);
            if (un != null)
                foreach (var k in new[] { codigo, material }.Where(k => k != null))
                    if (!_unidadeDoMaterial.ContainsKey(k)) _unidadeDoMaterial[k] = un;
        }

        // --- consultas usadas pela validação (lenientes: sem mapa, sem aviso) ---

        public string MaterialDoCodigo(string codigo)
            => Texto(codigo) != null && _materialDoCodigo.TryGetValue(codigo.Trim(), out var m) ? m : null;

        /// <summary>
        /// Returns null for a blank or unknown name, so the validation can skip its warning.
        /// </summary>
        public string CodigoDoMaterial(string material)
            => Texto(material) != null && _codigoDoMaterial.TryGetValue(material.Trim(), out var c) ? c : null;

        /// <summary>A unidade cadastrada do material por código ou, na falta dele, pelo nome.</summary>
        public string UnidadeDe(string codigo, string material)
        {
            if (Texto(codigo) != null && _unidadeDoMaterial.TryGetValue(codigo.Trim(), out var u)) return u;
            if (Texto(material) != null && _unidadeDoMaterial.TryGetValue(material.Trim(), out u)) return u;
            return null;
        }

        /// <summary>
        /// Um uso dessa faca neste modelo — preferindo o mesmo código, depois
        /// o mesmo material; na falta deles, o primeiro uso dessa faca.
        /// </summary>
        public ItemDoMapa UsoDaFaca(string faca, string codigo, string material)
        {
            if (Texto(faca) == null) return null;
            var mesma = _usosDeFaca
                .Where(i => string.Equals(i.Faca.Trim(), faca.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Lookups go from most specific to least specific: same code, then same material, then
            // any use of the die. The result is null only when the die was never used.
            return mesma.FirstOrDefault(i => Texto(codigo) != null && string.Equals((i.Codigo ?? "").Trim(), codigo.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? mesma.FirstOrDefault(i => Texto(material) != null && string.Equals((i.Material ?? "").Trim(), material.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? mesma.FirstOrDefault();
        }

        private static string Texto(string t) => string.IsNullOrWhiteSpace(t) ? null : t.Trim();
    }
}
