namespace CbdiLinAdapter.MStructure {
  using System.IO;
  using System.Collections.Generic;

  /**
   * A structure is a element in whose an other element can be added.
   * This element can be a mandatory element, a optional element or a list element
   * 
   * All three types are added and printed in this class.
   * First the mandatory element is added and printed, then the children
   * 
   * Example:
   * Node (structure)
   * |-- vehicle (child element)
   * |-- type (child element)
   * |---- otherParticipant (optional child element)
   * |---- vehilceID (mandatory child element)
   * |-- producer (child element)
   * |-- driver (optional child element which is null)
   * 
   */
  internal class Structure : ComplexElement, IMStructElement {
    private string name;

    private StructureTypes structureType;

    internal StructureTypes StructureType {
      get { return structureType; }
      set { structureType = value; }
    }

    public Structure(string name) {
      this.name = name;
    }

    /**
     * This method prints the element with all its children to an output file
     * The path describes the path to root
     */
    public virtual bool PrintElement(string path, int idx, bool newParagraph, StreamWriter writer) {
      // create new paragraph if necessary
      if (!newParagraph) {
        // When the caller did not just start a paragraph, a blank line first separates this
        // structure from the previous output.
        writer.WriteLine();
      }

      // go through all types of child elements
      foreach (IList<IMStructElement> childList in children.Values) {  
        int elemCount;
        // A name with one child gets index -1 and prints without brackets. A name with several
        // gets 1-based indices, for example a.b(1). and a.b(2).
        if (childList.Count > 1) {
          elemCount = 1;
        } else {
          elemCount = -1;
        }
        foreach (IMStructElement child in childList) {
          // recursive call for each child
          if (idx >= 0) {
            // The path grows by this structure's own name, and by (idx) when the caller gave an
            // index.
            newParagraph = child.PrintElement(path + GetName() + "(" + idx + ").",
              elemCount, newParagraph, writer);
          } else {
            newParagraph = child.PrintElement(path + GetName() + ".",
              elemCount, newParagraph, writer);
          }
          if (elemCount != -1) {
            elemCount++;
          }
        }
      } // end foreach child


      // create new paragraph if necessary
      if (!newParagraph) {
        writer.WriteLine();
      }

      // Always reports that a paragraph was closed, so the next sibling adds no extra blank line.
      return true;
    }

    #region IMStructElement Members

    public string GetName() {
      return name;
    }

    public void SetName(string name) {
      this.name = name;
    }

    public object Clone() {
      Structure clone = (Structure)this.MemberwiseClone();
      // The clone is deep: each child is cloned as well, so editing the copy never changes the
      // original tree.
      clone.children = new Dictionary<string, IList<IMStructElement>>();
      foreach (string key in this.children.Keys) {
        IList<IMStructElement> childList = new List<IMStructElement>();
        foreach (IMStructElement child in this.children[key]) {
          childList.Add((IMStructElement)child.Clone());
        }
        clone.children.Add(key, childList);
      }
      return clone;
    }


    #endregion
  }
}
