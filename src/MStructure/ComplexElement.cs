using System;
using System.Collections.Generic;

namespace CbdiLinAdapter.MStructure
{
    abstract class ComplexElement
    {
        /**
         * Adds an element to the structure
         * A list of elements can be added. This occurs in the list given out as parameters
         * Array of children:
         *   Length of array == Key of Dictionary
         *   Elements of array == Value of Dictionary
         * 
         * Example: Signal with two compuMethods or message with two Signals or any element with two children are using a list of children
         */
        public virtual void AddListElement(IMStructElement element)
        {
            if (element != null)
            {
                // Children are grouped by name, and each name holds a list, so several children
                // with the same name print as an indexed list. A null element is ignored.
                IList<IMStructElement> elementList;
                // check if elment list alredy exists
                if (children.TryGetValue(element.GetName(), out elementList))
                {
                    // add element to list
                    elementList.Add(element);
                }
                else
                {
                    // create new elementList
                    elementList = new List<IMStructElement>();
                    elementList.Add(element);
                    // add element to dictionary
                    children.Add(element.GetName(), elementList);
                }
            }
        }

        /**
         * Adds an element to the structure
         * 
         */
        public virtual void AddElement(IMStructElement element)
        {
            if (element != null)
            {
                IList<IMStructElement> elementList;
                // check if elment list alredy exists
                if (children.TryGetValue(element.GetName(), out elementList))
                {
                    // check if list still can contain one value (must be a value)
                    if (elementList.Count < 2)
                    {
                        // if so, clear list and add new value
                        elementList.Clear();
                        elementList.Add(element);
                    }
                    else if (elementList.Count >= 2)
                    {
                        // otherwise throw error
                        throw new ArgumentException("A list of elements with name '" + element.GetName()
                           + "' already exists! Please use AddListElement(element) to add the gicen element to this list!");
                    }
                }
                else
                {
                    // create new elementList
                    elementList = new List<IMStructElement>();
                    elementList.Add(element);
                    // add element to dictionary
                    children.Add(element.GetName(), elementList);
                }
            }
        }

        /**
         * Adds an array with element elements
         * 
         * This method is used to add a list of elements to another list of elements
         * For example when adding two compuMethods to a Signal or an element to 
         * a message already containing two other elements
         * 
         */
        public void AddListElements(IList<IMStructElement> elementList)
        {
            if (elementList != null)
            {
                // Each element is added with AddListElement, so an existing list for that name
                // grows instead of being replaced.
                foreach (IMStructElement element in elementList)
                {
                    AddListElement(element);
                }
            }
        }

        /**
         * This method returns the amount of child elements 
         * 
         * Parameter:
         * childName - name of the child elements
         * 
         */
        public int GetChildCount(string childName)
        {
            IList<IMStructElement> childList;
            // An unknown child name gives 0 rather than throwing.
            int retValue = 0;

            if (children.TryGetValue(childName, out childList))
            {
                retValue = childList.Count;
            }

            return retValue;
        }

        /// <summary>
        /// Insertion order of names decides print order, which the Dictionary keeps only as long as
        /// no key is ever removed.
        /// </summary>
        protected IDictionary<string, IList<IMStructElement>> children =
            new Dictionary<string, IList<IMStructElement>>();
    }
}
