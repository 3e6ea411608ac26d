/*
 * Contract for listing and saving the whole set of predefined sheet sizes as one list.
 */
using System.Collections.Generic;
using BrineZo.Domain;

namespace TelroDor.Application.Nesting
{
    public interface ITamanhoDeChapaPredefinidoService
    {
        List<TamanhoDeChapaPredefinido> Listar();
        void Salvar(List<TamanhoDeChapaPredefinido> tamanhos);
    }
}
