/*
 * Lists three rotation modes as an enum with default values zero to two.
 */
namespace BrineZo.Domain
{
    public enum ModoDeRotacao
    {
        ConfiguracaoGeral,
        Livre,
        SegueOSentido
    }
}
