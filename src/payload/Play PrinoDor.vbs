' The PrinoDor launcher: starts the connector's play script with the node.exe beside it, hidden.
Set shell = CreateObject("WScript.Shell")
folder = CreateObject("Scripting.FileSystemObject").GetParentFolderName(WScript.ScriptFullName)
shell.Run """" & folder & "\node.exe"" """ & folder & "\prinodor-play.cjs""", 0, False
