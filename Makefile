BEAT.exe: src/*.cs src/index.html
	mcs -target:winexe -out:$@ -r:System.Windows.Forms -r:System.Drawing -r:System.Web -resource:src/index.html,index.html src/*.cs

test: BEAT.exe
	bash tests/run

.PHONY: test
