% kV, c1 (photo image), c2 (scatter image): placeholder numbers with c1 + c2 = 1, to be replaced by the scanner's calibration
M=[
40 0.843 0.157
50 0.733 0.267
60 0.614 0.386
70 0.5 0.5
80 0.401 0.599
90 0.32 0.68
100 0.255 0.745
110 0.205 0.795
120 0.166 0.834
130 0.135 0.865
140 0.111 0.889
];
