
namespace brinorix.picture
{
    // little container to hold loading requests
    // to allow for easy prioritizing
    // sometimes we dont want to load certain thumbnails
    // or we want more 
    internal class picture_requests_holder
    {
        // typical size of cache
        public int cache_size_mb = 10240;
    }
}
