all: BEAT.exe stubs/libuser32.so

BEAT.exe: src/*.cs src/index.html
	mcs -target:winexe -out:$@ -r:System.Windows.Forms -r:System.Drawing -r:System.Web -resource:src/index.html,index.html src/*.cs

stubs/libuser32.so: stubs/user32.c
	cc -shared -fPIC -o $@ $< -lX11

# Under Mono, BeatWindow looks for Edge by this literal name, backslashes and all.
edge: all
	ln -sf Microsoft/Edge/Application/msedge.exe 'stubs/Microsoft\Edge\Application\msedge.exe'

run: edge
	cd stubs && LD_LIBRARY_PATH=. mono ../BEAT.exe $(ARGS)

test: edge
	bash tests/run

.PHONY: all edge run test
