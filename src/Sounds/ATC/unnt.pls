[playlist]
NumberOfEntries=1
File1=https://stream.example/atc.mp3
Title1=ATC
Length1=-1
Version=2
