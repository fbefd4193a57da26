/*
 * Carries the capture settings, dimensions and latest frame pixel values that Toucan fills and
 * serializes as a frame result.
 */
namespace ToucanApi.entity
{
    class ImageDetail
    {
        public long exposureTime { get; set; }
        public long timeout { get; set; }
        public int xDim { get; set; }
        public int yDim { get; set; }
        public int xSize { get; set; }
        public int ySize { get; set; }
        public int xBin { get; set; }
        public int yBin { get; set; }
        public bool isHighGain { get; set; }
        public int [] frameCell { get; set; }
    }
}
