namespace BridaRix.Application
{
    /// <summary>
    /// Os cinco resultados possíveis de copiar uma peça entre os diretórios (docs/07 §2). A situação é
    /// sempre calculada na hora, comparando os arquivos — a lista nunca decide sozinha, para não travar
    /// nada por dado antigo.
    ///
    /// A palavra do usuário para este nome é, em todo lugar, "Migração" — porque é nesse sentido que ele
    /// entende a operação ("migrar peça da oficina para a produção"). O "Copia" aparece só nos fatos com
    /// que a operação é construída por dentro: cópia atômica, comparação byte a byte, verificação.
    /// </summary>
    public static class SituacoesDaMigracao
    {
        /// <summary>
        /// These strings appear on screen as the situation label, so changing one changes what the
        /// operator reads.
        /// </summary>
        public const string ACopiar = "A copiar";
        /// <summary>
        /// A copy is judged already migrated by comparing the files at that moment, never by an
        /// earlier list entry.
        /// </summary>
        public const string JaMigrado = "Já na Produção";
        /// <summary>
        /// Conflito and Erro are the outcomes that keep a piece from being counted as copied.
        /// </summary>
        public const string Conflito = "Conflito";
        public const string Copiado = "Copiado";
        public const string Erro = "Erro";
    }
}
