/*
 * Stores the material service and the Corel service given to its constructor in read-only fields
 * for the life of the instance.
 */
using SoltaLor.Services.Interfaces;

namespace SoltaLor.Services
{
    public class InterfaceService : IInterfaceService
    {
        private readonly IMaterialService _materialService;
        private readonly ICorelService _corelService;

        public InterfaceService(IMaterialService materialService, ICorelService corelService)
        {
            _materialService = materialService;
            _corelService = corelService;
        }
    }
}
