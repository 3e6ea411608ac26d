using AutoMapper;
using SoltaLor.DTOs;
using SoltaLor.Models;

namespace SoltaLor.Services
{
    /// <summary>
    /// Mapas do AutoMapper entre os modelos e os DTOs. The raw-material fields carry the same names
    /// on both sides, so they map by convention in both directions.
    /// </summary>
    public class AutoMapperProfile : Profile
    {
        public AutoMapperProfile()
        {
            CreateMap<MateriaPrimaModel, MateriaPrimaDTO>().ReverseMap();
        }
    }
}
