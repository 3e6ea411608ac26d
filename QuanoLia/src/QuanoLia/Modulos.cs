namespace QuanoLia
{
    /// <summary>
    /// Os módulos do kit que uma licença pode incluir, pelo id que cada add-in usa.
    /// </summary>
    public static class Modulos
    {
        /// <summary>O nome do módulo para mostrar à pessoa; um id desconhecido volta como veio.</summary>
        public static string NomeDeExibicao(string modulo)
        {
            switch (modulo)
            {
                case "Caixas": return "IS Caixas";
                case "Montagens": return "IS Montagens";
                case "Modelagem": return "IS Modelagem";
                case "Orcamento": return "IS Orçamento";
                default: return string.IsNullOrWhiteSpace(modulo) ? "add-in" : modulo;
            }
        }
    }
}
