/*
 * Declares two immutable value records: formatting flags with a block string, and a file's name,
 * MIME type and base64 data.
 */
namespace Nail.WinUI;

internal readonly record struct EditorState(
  bool Bold,
  bool Italic,
  bool Underline,
  bool Strike,
  bool Ordered,
  bool Unordered,
  bool Quoted,
  bool Linked,
  string Block);

internal readonly record struct DroppedFile(string Filename, string MimeType, string DataBase64);
