/*
 * Declares seven named field kinds, numbered zero through six by default.
 */
namespace DrataNor.Viewer
{
    public enum FieldType
    {
        Text,
        Image,
        BackgroundImage,
        Header,
        Video,
        ComplexData,
        CustomData
    }
}
