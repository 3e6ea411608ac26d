/*
 * Lists four nesting stages as an enum with default values zero to three.
 */
namespace BrineZo.Domain
{
    public enum EtapaDoNesting { Calculando, Inicio, Colocada, NaoCoube }
}
