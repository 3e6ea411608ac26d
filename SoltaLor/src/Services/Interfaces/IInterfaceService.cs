namespace SoltaLor.Services.Interfaces
{
    /// <summary>
    /// Contract of InterfaceService, which only holds the material and Corel services and offers no
    /// members of its own.
    /// </summary>
    public interface IInterfaceService
    {
    }
}
