; Classic menu of the launcher: loads or unloads the menu group {MenuGroupName} from {CuiFilePath}.
; TheLauncherApp fills in {MenuGroupName}, {CuiFilePath} and {LoadMenu} (T or nil) and sends it as one expression.
(if {LoadMenu}
  (if (menugroup "{MenuGroupName}")
    (princ "\n[经典菜单] 已加载。")
    (progn
      (command "_.CUILOAD" "{CuiFilePath}")
      (princ "\n[经典菜单] 加载完成。")))
  (if (menugroup "{MenuGroupName}")
    (progn
      (command "_.CUIUNLOAD" "{MenuGroupName}")
      (princ "\n[经典菜单] 卸载完成。"))
    (princ "\n[经典菜单] 未加载。")))
(princ)
