namespace BrineZo.Domain
{
    /// <summary>
    /// Um tamanho de chapa que o usuário pode escolher no combo da janela de nesting —
    /// aparece ao lado do campo "Chapa (mm)". Existe para não ter que digitar as dimensões
    /// de cabeça toda vez que precisa rodar nesting em chapa específica.
    /// </summary>
    public class TamanhoDeChapaPredefinido
    {
        /// <summary>
        /// The empty default avoids a null name in the list shown to the user.
        /// </summary>
        public string Nome { get; set; } = string.Empty;

        public double LarguraMm { get; set; }

        public double AlturaMm { get; set; }
    }
}
