@echo off
rem Passa o link daltavel:// recebido para o connect.ps1 desta pasta
powershell -NoProfile -ExecutionPolicy Bypass -File "%~dp0connect.ps1" "%~1"
