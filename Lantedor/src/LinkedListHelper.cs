namespace Lantedor
{
    /// <summary>
    /// Provides extension methods to LinkedList class.
    /// </summary>
    public static class LinkedListHelper
    {
        /// <summary>
        /// Finds the first node that contains the specified value.
        /// </summary>
        /// <typeparam name="T">The type of the linked list.</typeparam>
        /// <param name="linkedList">The <see cref="LinkedList{T}"/> to work with.</param>
        /// <param name="evaluator">Method for evaluating the Value property of the <see cref="LinkedListNode{T}"/> contents.</param>
        /// <returns>The first <see cref="LinkedListNode{T}"/> that contains the specified value, if found; otherwise, null.</returns>
        public static System.Collections.Generic.LinkedListNode<T> FindValue<T>(this System.Collections.Generic.LinkedList<T> linkedList, System.Func<T, bool> evaluator)
        {
            if (linkedList.Count == 0)
                return null;

            System.Collections.Generic.LinkedListNode<T> node = null;
            for (System.Collections.Generic.LinkedListNode<T> current = linkedList.First; current != null; current = current.Next)
            {
                if (evaluator(current.Value))
                {
                    node = current;
                    break;
                }
            }

            return node;
        }
    }
}
