/*
 * An empty view model with no state; its constructor does nothing.
 */
using System.Windows;

namespace SoltaLor.ViewModels
{
    public class AjudaViewModel
    {
        public 
        AjudaViewModel()
        {
         
        }
    }
}
