using System.Linq;

namespace QuaveRen.Server.Controller.Data
{
    /// <summary>
    /// Provides methods for <see cref="System.Array"/> manipulation
    /// </summary>
    internal static class ArrayExtension
    {
        /// <summary>
        /// Shift's element in array from old index to new index.
        /// </summary>
        /// <param name="array">Source array.</param>
        /// <param name="oldIndex">Old index of element.</param>
        /// <param name="newIndex">New index of element.</param>
        /// <returns>Shifted array.</returns>
        internal static string[] ShiftElement(this string[] array, int oldIndex, int newIndex)
        {
            // Works in place and returns the same array. The element is saved first because
            // Array.Copy overwrites its slot. For example, [a,b,c,d] with 1 to 3 gives [a,c,d,b].
            string element = array[oldIndex];

            if (newIndex < oldIndex)
            {
                System.Array.Copy(array, newIndex, array, newIndex + 1, oldIndex - newIndex);
            }
            else
            {
                System.Array.Copy(array, oldIndex + 1, array, oldIndex, newIndex - oldIndex);
            }
            
            array[newIndex] = element;

            return array;
        }
    }
}
