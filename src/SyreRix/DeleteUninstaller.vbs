' Deletes the uninstaller whose path is the first argument once it has exited, then its folder if
' that is left empty, then this script itself.
Set fso = CreateObject("Scripting.FileSystemObject")
uninstaller = WScript.Arguments(0)
On Error Resume Next
For attempt = 1 To 120
    If Not fso.FileExists(uninstaller) Then Exit For
    fso.DeleteFile uninstaller, True
    If fso.FileExists(uninstaller) Then WScript.Sleep 500
Next
folder = fso.GetParentFolderName(uninstaller)
If fso.FolderExists(folder) Then
    If fso.GetFolder(folder).Files.Count = 0 And fso.GetFolder(folder).SubFolders.Count = 0 Then fso.DeleteFolder folder, True
End If
fso.DeleteFile WScript.ScriptFullName, True
