// SCAFFOLD ONLY: to be filled as the stand-in for the host API's file writers (Rhino.FileIO).
namespace Rhino.FileIO { public class FileAiWriteOptions {} }
