/*
 * Extension helpers for Unity NativeArray: resizing an array through a ref, and overwriting an
 * element with the last element of a logical length.
 */
using System;
using Unity.Collections;
namespace Framework
{
    public static class NativeArrayEx
    {
        /// <summary>
        /// Allocates the new array, copies the overlapping prefix, disposes the old one and rebinds
        /// the caller's variable. Example: resizing from 4 to 6 copies 4 elements; resizing from 6
        /// to 4 copies 4 and drops the rest.
        /// </summary>
        public static void Resize<T>(this ref NativeArray<T> array, int newSize, Allocator allocator = Allocator.Persistent) where T : struct
        {
            NativeArray<T> newArray = new NativeArray<T>(newSize, allocator);
            NativeArray<T>.Copy(array, newArray, Math.Min(array.Length, newSize));
            array.Dispose();
            array = newArray;
        }

        /// <summary>
        /// Only copies the last live element over index; the array keeps its size, and the caller
        /// must reduce its own length. Returns false with nothing written when index is at or past
        /// length, or is itself the last element.
        /// </summary>
        public static bool RemoveAtSwapBack<T>(this NativeArray<T> array, int index, int length) where T : struct
        {
            if (index >= length)
            {
                return false;
            }

            int lastIndex = length - 1;
            if (lastIndex == index)
            {
                return false;
            }

            array[index] = array[lastIndex];
            return true;
        }
    }
}
