/*
 * Image states for a client board; Completed aliases Succeeded's value.
 */
namespace AIVideoStudio.Core.Models;
public enum ClientBoardImageState { Unknown, Running, Failed, Cancelled, Succeeded, Unverified, PreservedWithoutLocalImage, Completed = Succeeded }
