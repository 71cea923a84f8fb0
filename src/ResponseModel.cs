/*
 * Wraps one value of any type in an object with a settable Value property.
 */
namespace DrataNor.Viewer
{
    public class ResponseModel<T>
    {
        public ResponseModel(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }
}
