using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaRix.Domain
{
    /// <summary>
    /// A ficha de uma peça: a classe de tecido de cada pedaço, como o tamanho dela se junta
    /// na numeração e que giros o desenho aceita ao ser encaixado.
    /// </summary>
    public class FichaDaPeca
    {
        /// <summary>Versão do esquema desta ficha (para evoluir o formato no futuro).</summary>
        public const int VersaoAtualDaFicha = 1;

        /// <summary>Versão do esquema desta ficha (para evoluir o formato no futuro).</summary>
        public int VersaoFicha { get; set; } = VersaoAtualDaFicha;

        /// <summary>Identidade estável da peça dentro do projeto.</summary>
        public string Guid { get; set; }

        public string Versao { get; set; }

        /// <summary>Nomes de cada pedaço (elemento) do desenho, por forma.</summary>
        public Dictionary<string, FichaDoElemento> Elementos { get; set; } = new Dictionary<string, FichaDoElemento>();

        /// <summary>O número ("Agrupamento" na planilha) combinado: null = ainda não combinado.</summary>
        public int? Agrupamento { get; set; }

        /// <summary>
        /// Como o tamanho desta peça se junta com os outros na hora de rodar a numeração.
        /// Vazio = segue o que está no projeto.
        /// </summary>
        public AgrupamentoDaPeca AgrupamentoDaNumeracao { get; set; }

        public string Simetria { get; set; }   // ex.: "veste direita e esquerda"
        public bool MarcaAplicada { get; set; }
        public RotacaoNoEncaixe Rotacao { get; set; }

        /// <summary>A classe (tipo de tecido) de um pedaço, ou null se o desenho nem preenche isso no nome.</summary>
        public string ClasseDe(string nomeForma)
        {
            // A null or empty name, or a missing dictionary after loading, gives null instead of
            // throwing. An entry stored with a null value also gives null.
            if (string.IsNullOrEmpty(nomeForma) || Elementos == null)
            {
                return null;
            }

            return Elementos.TryGetValue(nomeForma, out FichaDoElemento e) ? e?.Classe : null;
        }

        /// <summary>Marca a classe de um pedaço; classe vazia tira o pedaço desta ficha.</summary>
        public void DefinirClasse(string nomeForma, string classe)
        {
            // An empty name is ignored, so it never becomes a key.
            if (string.IsNullOrEmpty(nomeForma))
            {
                return;
            }

            // The dictionary can be null after loading, so it is recreated before anything is
            // written.
            if (Elementos == null)
            {
                Elementos = new Dictionary<string, FichaDoElemento>();
            }

            // A class of only spaces counts as empty and removes the piece. Any other class is
            // stored trimmed, so " Forro " is kept as "Forro".
            if (string.IsNullOrWhiteSpace(classe))
            {
                Elementos.Remove(nomeForma);
                return;
            }

            // Always a new element object, so anything else the old entry held is replaced.
            Elementos[nomeForma] = new FichaDoElemento { Classe = classe.Trim() };
        }

        /// <summary>
        /// Troca o nome de cada pedaço pelo que a função devolver para o nome velho (null = fica como está).
        /// Quando dois pedaços caem no mesmo nome novo, fica o último.
        /// </summary>
        public void RenomearElementos(Func<string, string> novoNome)
        {
            if (Elementos == null || Elementos.Count == 0 || novoNome == null)
            {
                return;
            }

            // Builds a new dictionary because keys cannot be changed while the old one is being
            // enumerated.
            var novo = new Dictionary<string, FichaDoElemento>();
            foreach (KeyValuePair<string, FichaDoElemento> kv in Elementos)
            {
                // When two old names map to the same new name, the one enumerated later overwrites
                // the earlier one.
                novo[novoNome(kv.Key) ?? kv.Key] = kv.Value;
            }

            Elementos = novo;
        }

        /// <summary>
        /// Tira da ficha os pedaços que não estão nos nomes informados; devolve se algum saiu.
        /// </summary>
        public bool ManterSomente(IEnumerable<string> nomesQueExistem)
        {
            if (Elementos == null || Elementos.Count == 0)
            {
                return false;
            }

            // Empty names in the input are dropped. The match is ordinal and case-sensitive, the
            // default for HashSet<string>.
            var existem = new HashSet<string>(nomesQueExistem.Where(n => !string.IsNullOrEmpty(n)));
            // ToList takes a copy of the keys first, because removing from the dictionary while
            // enumerating its keys would throw.
            var sairam = Elementos.Keys.Where(k => !existem.Contains(k)).ToList();
            foreach (string nome in sairam)
            {
                Elementos.Remove(nome);
            }

            return sairam.Count > 0;
        }
    }
}
