/*
 * Defines an asynchronous contract that builds an image from per-photo state and logo bytes.
 */
using System.Threading.Tasks;

namespace DalveRio
{
    public interface IImageCreator
    {
        Task CreateImageAsync(ImageState imgState, byte[] logoData);
    }
}
