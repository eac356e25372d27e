/*
 * Contract for fetching all news as a ResponseDto, possibly null.
 */
using System.Threading.Tasks;
using NorbedexLibrary.ModelDtos;

namespace Norbedex.Game.Launcher.Services.IServices
{
    public interface INewsService
    {
        Task<ResponseDto?> GetAllNewsAsync();
    }
}
