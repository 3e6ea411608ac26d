/*
 * Classifies tracked elements and filters them. Reconhecer sets an element's type from its
 * measured shape and its lower-cased name, matching circle diameters against the catalog's
 * Vazadores list. Aceita checks one element against the criterion: unset nullable fields and blank
 * strings impose no filter, and every filter that is set must pass. Atalhos builds a labelled list
 * of ready-made criteria that all share the catalog passed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BridaRix.Domain.Elementos
{
    /// <summary>Filtro do rastreio: tipo, medidas (com tolerância), nomes e se o elemento está solto.</summary>
    public class CriterioDeRastreio
    {
        public const double ToleranciaPadraoFurosMm = 0.1;
        public const double ToleranciaPadraoRasgosMm = 0.2;
        /// <summary>
        /// An open traced shape no longer than this is recognized as Pique.
        /// </summary>
        public const double ComprimentoMaximoDoPiqueMm = 15.0;
        public const double TamanhoMaximoDeElementoMm = 80.0;
        /// <summary>
        /// Marker value for Classe: in Aceita it selects elements that sit inside a piece and have
        /// no class.
        /// </summary>
        public const string SemClasse = "(sem classe)";

        public TipoDeElementoRastreado Tipo { get; set; }
        public double? DiametroMm { get; set; }
        public double? LarguraMm { get; set; }
        public double? ComprimentoMm { get; set; }
        public string Elemento { get; set; }
        public string Classe { get; set; }
        public string TipoPeca { get; set; }
        public string Modelo { get; set; }
        public int? Numeracao { get; set; }
        public bool? Soltos { get; set; }
        public EscopoDoRastreio Escopo { get; set; } = EscopoDoRastreio.PaginaAtiva;
        /// <summary>
        /// Hole default. The Rasgos shortcut overrides it with the larger slot tolerance.
        /// </summary>
        public double ToleranciaMm { get; set; } = ToleranciaPadraoFurosMm;
        public CatalogoDeMedidas Catalogo { get; set; } = new CatalogoDeMedidas();

        /// <summary>Decide o tipo do elemento pela forma medida e pelo nome.</summary>
        public void Reconhecer(ElementoRastreado e)
        {
            // Elemento is preferred over Nome. If both are null the name tests all fail and only
            // the shape decides.
            string nome = (e.Elemento ?? e.Nome ?? "").ToLowerInvariant();
            // A missing measurement is replaced so the checks below never dereference null.
            MedidaDeForma m = e.Medida ?? new MedidaDeForma();
            // Catalog matching never uses less than 0.1 mm. With ToleranciaMm at 0.05, tol is 0.1,
            // so a measured 2.08 still matches a catalog 2.0.
            double tol = Math.Max(ToleranciaMm, ToleranciaPadraoFurosMm);

            // Circles are decided first, so a circle named "rasgo" or "pique" still becomes Pino,
            // Vazador or Circulo. Among circles, the name "pino" wins over a catalog diameter.
            if (m.Forma == FormaGeometrica.Circulo)
            {
                if (nome.Contains("pino"))
                {
                    e.Tipo = TipoDeElementoRastreado.Pino;
                    return;
                }
                if (nome.Contains("vazador") || Catalogo.Vazadores.Any(d => Math.Abs(d - m.DiametroMm) <= tol))
                {
                    e.Tipo = TipoDeElementoRastreado.Vazador;
                    return;
                }
                e.Tipo = TipoDeElementoRastreado.Circulo;
                return;
            }
            // Checked before the pique test, so a non-circle whose name contains both words
            // becomes Rasgo.
            if (m.Forma == FormaGeometrica.Rasgo || nome.Contains("rasgo"))
            {
                e.Tipo = TipoDeElementoRastreado.Rasgo;
                return;
            }
            // Example: an open trace of 12 mm is Pique, while one of 20 mm is Pique only if its
            // name says so.
            if (nome.Contains("pique")
                || (m.Forma == FormaGeometrica.Aberta && m.ComprimentoDoTracoMm <= ComprimentoMaximoDoPiqueMm))
            {
                e.Tipo = TipoDeElementoRastreado.Pique;
                return;
            }
            // Qualquer here means no rule recognized the element.
            e.Tipo = TipoDeElementoRastreado.Qualquer;
        }

        public bool Aceita(ElementoRastreado e)
        {
            if (e == null)
            {
                return false;
            }
            MedidaDeForma m = e.Medida ?? new MedidaDeForma();

            if (Tipo != TipoDeElementoRastreado.Qualquer)
            {
                bool mesmoTipo = e.Tipo == Tipo
                    || (Tipo == TipoDeElementoRastreado.Circulo && m.Forma == FormaGeometrica.Circulo);
                if (!mesmoTipo)
                {
                    return false;
                }
            }
            if (DiametroMm.HasValue)
            {
                // A diameter filter rejects every non-circle. The 1e-9 absorbs floating error at
                // the boundary: 1.1 - 1.0 evaluates to 0.10000000000000009, which would fail a 0.1
                // tolerance without it.
                if (m.Forma != FormaGeometrica.Circulo
                    || Math.Abs(m.DiametroMm - DiametroMm.Value) > ToleranciaMm + 1e-9)
                {
                    return false;
                }
            }
            // Width and length use ToleranciaMm as set, without the 0.1 floor used in Reconhecer.
            if (LarguraMm.HasValue && Math.Abs(m.LarguraMm - LarguraMm.Value) > ToleranciaMm + 1e-9)
            {
                return false;
            }
            if (ComprimentoMm.HasValue && Math.Abs(m.ComprimentoMm - ComprimentoMm.Value) > ToleranciaMm + 1e-9)
            {
                return false;
            }
            // Only the criterion text is trimmed; the element value is compared as stored and
            // case-insensitively. An element with no Elemento fails any non-blank filter.
            if (!string.IsNullOrWhiteSpace(Elemento)
                && !string.Equals(e.Elemento, Elemento.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(Classe))
            {
                // The marker rejects loose elements even when they have no class, and rejects
                // classed elements inside pieces.
                if (Classe == SemClasse)
                {
                    if (e.Solto || !string.IsNullOrEmpty(e.Classe))
                    {
                        return false;
                    }
                }
                else if (!string.Equals(e.Classe, Classe.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            if (!string.IsNullOrWhiteSpace(TipoPeca)
                && !string.Equals(e.TipoPeca, TipoPeca.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(Modelo)
                && !string.Equals(e.Modelo, Modelo.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // An element with no Numeracao never equals a set value, so it is rejected.
            if (Numeracao.HasValue && e.Numeracao != Numeracao)
            {
                return false;
            }
            if (Soltos.HasValue && e.Solto != Soltos.Value)
            {
                return false;
            }
            return true;
        }

        /// <summary>Filtros prontos, com os vazadores do catálogo.</summary>
        public static List<KeyValuePair<string, CriterioDeRastreio>> Atalhos(CatalogoDeMedidas catalogo)
        {
            // List order is the order of the Adicionar calls, with the per-diameter entries placed
            // right after "Vazadores".
            List<KeyValuePair<string, CriterioDeRastreio>> lista = new List<KeyValuePair<string, CriterioDeRastreio>>();

            void Adicionar(string nome, CriterioDeRastreio c)
            {
                // Every shortcut shares this catalog instance, replacing the fresh default each
                // criterion is created with.
                c.Catalogo = catalogo;
                lista.Add(new KeyValuePair<string, CriterioDeRastreio>(nome, c));
            }

            Adicionar("Furos de 1 mm", new CriterioDeRastreio { Tipo = TipoDeElementoRastreado.Circulo, DiametroMm = 1.0 });
            Adicionar("Furos de 2 mm", new CriterioDeRastreio { Tipo = TipoDeElementoRastreado.Circulo, DiametroMm = 2.0 });
            Adicionar("Todos os círculos", new CriterioDeRastreio { Tipo = TipoDeElementoRastreado.Circulo });
            Adicionar("Vazadores", new CriterioDeRastreio { Tipo = TipoDeElementoRastreado.Vazador });
            // A null catalog produces no per-diameter entries.
            foreach (double diam in catalogo?.Vazadores ?? new List<double>())
            {
                // The label uses pt-BR formatting, so 3 shows as "3,0" and 2.25 as "2,25". The
                // type is Circulo, so the entry matches any circle of that diameter within 0.1 mm,
                // not only elements recognized as Vazador.
                Adicionar("Vazador Ø " + diam.ToString("0.0#", new CultureInfo("pt-BR")) + " mm",
                    new CriterioDeRastreio { Tipo = TipoDeElementoRastreado.Circulo, DiametroMm = diam });
            }
            Adicionar("Pinos", new CriterioDeRastreio { Tipo = TipoDeElementoRastreado.Pino });
            Adicionar("Piques", new CriterioDeRastreio { Tipo = TipoDeElementoRastreado.Pique });
            // The 0.2 mm tolerance applies to any diameter, width or length later set on this
            // criterion.
            Adicionar("Rasgos", new CriterioDeRastreio
            {
                Tipo = TipoDeElementoRastreado.Rasgo,
                ToleranciaMm = ToleranciaPadraoRasgosMm
            });
            // Both filters exclude loose elements; together they leave in-piece elements with an
            // empty class.
            Adicionar("Elementos sem classe", new CriterioDeRastreio { Classe = SemClasse, Soltos = false });
            // Matches only elements with no piece name.
            Adicionar("Elementos soltos (fora de peça)", new CriterioDeRastreio { Soltos = true });
            return lista;
        }
    }
}
