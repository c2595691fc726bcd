#!/usr/bin/env python3
"""Writes the sample flight that the SimConnect stand-in replays (stubs/start.sh runs it).

An Airbus A320neo flies the sample plan plans/KSFO-KLAS.pln, one row a second: parked at KSFO
for two minutes (time to start the scenario and press boarding), taxi, takeoff from runway 28L,
climb through FL100 to the plan's 11000 ft, five minutes of cruise, descent, a 3 degree final to
runway 26L at KLAS, rollout, taxi in and engines off. Speeds, vertical speeds, gear, flaps and fuel
follow the flight; between liftoff and the final the positions move faster than the aircraft
would, so that the whole flight takes about 25 minutes.
Usage: sample_flight.py OUT.csv
"""
import math
import sys

HEADER = ("PLANE ALTITUDE,GROUND VELOCITY,AIRSPEED INDICATED,VERTICAL SPEED,SIM ON GROUND,"
          "GENERAL ENG COMBUSTION:1,PLANE LATITUDE,PLANE LONGITUDE,PLANE HEADING DEGREES MAGNETIC,"
          "PLANE ALT ABOVE GROUND,GEAR HANDLE POSITION,FLAPS HANDLE PERCENT,PLANE BANK DEGREES,"
          "FUEL TOTAL QUANTITY,FUEL TOTAL CAPACITY,ZULU TIME,LOCAL TIME,SIMULATION RATE,TITLE,ATC MODEL")
KSFO = (37.6188, -122.3754)
KLAS = (36.080056, -115.15225)
KSFO_ELEVATION, KLAS_ELEVATION = 13.0, 2181.0
CRUISE, FINAL_FIX_ALTITUDE = 11000.0, 5800.0
DECLINATION = 12.0  # true track = magnetic heading + declination
DOWNWIND = (KLAS[0] + 0.22, KLAS[1] + 0.27)  # north-east of KLAS, so the route passes it at 25 km
KM_PER_KT_SECOND = 1.852 / 3600


def offset(point, km, true_bearing):
    b = math.radians(true_bearing)
    return (point[0] + km * math.cos(b) / 111.2,
            point[1] + km * math.sin(b) / (111.2 * math.cos(math.radians(point[0]))))


def bearing(a, b):
    north = b[0] - a[0]
    east = (b[1] - a[1]) * math.cos(math.radians(a[0]))
    return math.degrees(math.atan2(east, north)) % 360


class Flight:
    def __init__(self):
        self.rows = []
        self.alt, self.ias, self.vs, self.hdg, self.bank = KSFO_ELEVATION, 0.0, 0.0, 284.0, 0.0
        self.ground, self.engine, self.gear, self.flaps, self.fuel = 1, 0, 1, 0, 4800.0
        self.segment = "departure"

    def step(self, burn, target_hdg=None):
        if target_hdg is not None:
            turn = (target_hdg - self.hdg + 540) % 360 - 180
            self.bank = 0.0 if abs(turn) < 1 or self.ground else math.copysign(25, turn)
            self.hdg = (self.hdg + max(-3, min(3, turn))) % 360
        if not self.ground:
            self.alt += self.vs / 60
        self.fuel -= burn
        self.rows.append(dict(alt=self.alt, gs=self.ground_speed(), ias=self.ias, vs=self.vs, ground=self.ground,
                              engine=self.engine, hdg=self.hdg, gear=self.gear, flaps=self.flaps,
                              bank=self.bank, fuel=self.fuel, segment=self.segment))

    def ground_speed(self):
        return self.ias * (1 + 0.017 * (self.alt / 1000))  # true airspeed, no wind

    def hold(self, seconds, burn, **target):
        for _ in range(seconds):
            self.step(burn, **target)


def fly():
    f = Flight()
    f.hold(60, 0.02)  # parked, engines off: boarding
    f.engine = 1
    f.hold(60, 0.12)
    f.flaps = 25
    f.ias = 15.0  # taxi to runway 28L
    f.hold(60, 0.12)
    f.ias = 0.0
    f.hold(10, 0.12)
    while f.ias < 150:  # takeoff roll
        f.ias += 4
        f.step(0.9)
    f.ground, f.segment = 0, "enroute"
    en_route = (bearing(KSFO, DOWNWIND) - DECLINATION) % 360
    while f.alt < CRUISE - 20:  # climb, 250 kt below FL100
        agl = f.alt - KSFO_ELEVATION
        f.vs = min(3000.0, f.vs + 800, (CRUISE - f.alt) * 3)
        if agl > 50:
            f.gear = 0
        if agl > 1500:
            f.flaps = 0
        f.ias = min(f.ias + (1.5 if agl > 1000 else 0.5), 250.0 if f.alt < 10000 else 280.0)
        f.step(0.9, target_hdg=en_route)
    f.alt, f.vs = CRUISE, 0.0
    f.hold(300, 0.65, target_hdg=en_route)  # cruise
    while f.ias > 250:
        f.ias -= 1
        f.step(0.6, target_hdg=en_route)
    while f.alt > FINAL_FIX_ALTITUDE + 20:  # descent
        f.vs = max(-2500.0, (FINAL_FIX_ALTITUDE - f.alt) * 3)
        f.step(0.25, target_hdg=en_route)
    f.alt, f.vs, f.segment = FINAL_FIX_ALTITUDE, 0.0, "base"
    while f.ias > 140 or abs(f.hdg - 262) > 0.5:  # slow down and turn onto the final of runway 26L
        f.ias = max(140.0, f.ias - 1.5)
        f.flaps = 50 if f.ias < 180 else 25 if f.ias < 220 else 0
        f.gear = 1 if f.ias < 170 else 0
        f.step(0.4, target_hdg=262)
    f.segment = "final"
    while f.alt > KLAS_ELEVATION:  # 3 degree glide (5.31 fpm a knot), flare below 30 ft
        agl = f.alt - KLAS_ELEVATION
        f.vs = -180.0 if agl <= 30 else -f.ground_speed() * 5.31
        f.flaps = 100 if agl < 2000 else 50
        f.step(0.4, target_hdg=262)
    f.rows.pop()
    f.alt, f.vs, f.ground, f.segment = KLAS_ELEVATION, 0.0, 1, "arrival"
    while f.ias > 15:  # rollout
        f.ias = max(15.0, f.ias - 3)
        f.step(0.2)
    f.flaps = 0
    f.hold(50, 0.12, target_hdg=180)  # taxi in
    f.ias = 0.0
    f.hold(10, 0.12)
    f.engine = 0
    f.hold(40, 0.0)
    return f.rows


def place(rows):
    """Positions: real speed on the ground at KSFO and from the final fix at KLAS; the climb,
    cruise and descent are stretched over the route to the downwind point, the turn to the final
    over the way from there to the final fix."""
    km = [r["gs"] * KM_PER_KT_SECOND for r in rows]
    final_km = sum(k for k, r in zip(km, rows) if r["segment"] == "final")
    final_fix = offset(offset(KLAS, 1.2, 94), final_km, 94)
    position, ends = KSFO, {"enroute": DOWNWIND, "base": final_fix}
    for i, r in enumerate(rows):
        segment = r["segment"]
        if segment in ends:
            if rows[i - 1]["segment"] != segment:
                start, done = position, 0.0
                total = sum(k for k, s in zip(km, rows) if s["segment"] == segment)
            done += km[i]
            frac = done / total
            end = ends[segment]
            position = (start[0] + (end[0] - start[0]) * frac, start[1] + (end[1] - start[1]) * frac)
            if segment == "enroute":
                terrain = KSFO_ELEVATION + (KLAS_ELEVATION - KSFO_ELEVATION) * frac
        else:
            position = offset(position, km[i], r["hdg"] + DECLINATION)
            terrain = KSFO_ELEVATION if segment == "departure" else KLAS_ELEVATION
        r["lat"], r["lon"] = position
        r["agl"] = 0.0 if r["ground"] else max(0.0, r["alt"] - terrain)


def main(path):
    rows = fly()
    place(rows)
    with open(path, "w", encoding="utf-8", newline="\n") as out:
        out.write(HEADER + "\n")
        for t, r in enumerate(rows):
            out.write("%.0f,%.1f,%.1f,%.0f,%d,%d,%.5f,%.5f,%.0f,%.0f,%d,%d,%.0f,%.1f,6400,%d,%d,1,Airbus A320neo,A20N\n" % (
                r["alt"], r["gs"], r["ias"], r["vs"], r["ground"], r["engine"], r["lat"], r["lon"], r["hdg"],
                r["agl"], r["gear"], r["flaps"], r["bank"], r["fuel"], 68400 + t, 43200 + t))


if __name__ == "__main__":
    main(sys.argv[1])
