/*
 * The contract for a named, cloneable element that writes itself out under a dotted path.
 */
namespace CbdiLinAdapter.MStructure {
  using System;

  using System.IO;

  internal interface IMStructElement : ICloneable {
    string GetName();

    void SetName(string name);

    bool PrintElement(string path, int idx, bool newParagraph, StreamWriter writer);

    int GetChildCount(string childName);
  }
}
