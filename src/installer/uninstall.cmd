@echo off
rem Desfaz a instalacao do DaltaVel Launcher para o usuario atual
reg delete "HKCU\Software\Classes\daltavel" /f
reg delete "HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\DaltaVelLauncher" /f
rem sai da pasta e apaga tudo, este script incluido
cd /d "%TEMP%" & (goto) 2>nul & rd /s /q "%~dp0"
