/*
 * Kinds a structure can be tagged with, numbered from one, so zero names no member.
 */
namespace CbdiLinAdapter {
  enum StructureTypes {
    Node = 1,
    Message = 2,
    Signal = 3,
    Schedule = 4,
    ScheduleEntry = 5,
    EventtriggeredFrame = 6,
    EncodingType = 7,
    ValueNamePair = 8,
    ConfigurableFrame = 9,
  }
}
