@echo off
dotnet --list-runtimes > dotnet.txt
