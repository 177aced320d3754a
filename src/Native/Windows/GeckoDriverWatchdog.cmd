@echo off
rem Ends geckodriver once the host program is gone, so no browser is left running without it.
rem Arguments: the host's PID, geckodriver's PID and a log target (a file, or nul).
setlocal
set "HOST_PID=%~1"
set "GECKO_PID=%~2"
set "LOG=%~3"
if "%LOG%"=="" set "LOG=nul"
echo %DATE% %TIME% Watching host PID %HOST_PID% for geckodriver PID %GECKO_PID%>>"%LOG%"
:wait
timeout /t 5 /nobreak >nul
tasklist /fi "PID eq %HOST_PID%" /nh | find " %HOST_PID% " >nul
if not errorlevel 1 goto wait
echo %DATE% %TIME% Host PID %HOST_PID% is gone, ending geckodriver PID %GECKO_PID% and its children>>"%LOG%"
taskkill /pid %GECKO_PID% /t /f >>"%LOG%" 2>&1
echo %DATE% %TIME% taskkill exited with %ERRORLEVEL%>>"%LOG%"
