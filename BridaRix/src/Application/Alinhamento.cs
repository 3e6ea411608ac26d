/*
 * Three-way alignment choice; its underlying values follow declaration order: Esquerda 0, Centro
 * 1, Direita 2.
 */
namespace BridaRix.Application
{
    public enum Alinhamento
    {
        Esquerda,
        Centro,
        Direita
    }
}
