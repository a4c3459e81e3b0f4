taskkill /F /T /IM OUTLOOK.EXE
